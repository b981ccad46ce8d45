using System;

namespace Quatetec.AutofillService.Model
{
    /**
	 * Holds the web domain and package name of a Digital Asset Links check
	 */
    public class DalInfo
    {
        /**
		 * Creates a new {@link DalInfo} for a given package and website.
		 *
		 * @param webDomain Domain for the website.
		 * @param packageName Package name of the app.
		 */
        public DalInfo(string webDomain, string packageName)
        {
            // Values are stored as given, with no null check. After construction they can only be
            // read through the properties.
            mWebDomain = webDomain;
            mPackageName = packageName;
        }

        private string mWebDomain;
        private string mPackageName;

        public string WebDomain
        {
            get
            {
                return mWebDomain;
            }
        }

        public string PackageName
        {
            get
            {
                return mPackageName;
            }
        }


        /// <summary>
        /// Both members are compared null-safely, so two nulls count as equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            DalInfo that = (DalInfo)obj;

            if (mWebDomain != null ? !mWebDomain.Equals(that.mWebDomain) : that.mWebDomain != null)
            {
                return false;
            }

            return mPackageName != null ? mPackageName.Equals(that.mPackageName) : that.mPackageName == null;
        }

        public override int GetHashCode()
        {
            int result = mWebDomain != null ? mWebDomain.GetHashCode() : 0;
            // A null member adds 0, matching Equals; for example, domain hash 2 and package hash 5
            // give 67.
            result = 31 * result + (mPackageName != null ? mPackageName.GetHashCode() : 0);
            return result;
        }
    }
}
