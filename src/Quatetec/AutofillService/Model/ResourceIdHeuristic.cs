/*
 * Holds a resource-id heuristic string together with the field type name and the package name it
 * applies to.
 */
using Android.Support.Annotation;

namespace Quatetec.AutofillService.Model
{
    /**
	 * Resource id heuristic, package name and the field type name
	 */
    public class ResourceIdHeuristic
    {
        [NonNull]
        public string mResourceIdHeuristic;
        [NonNull]
        public string mPackageName;
        [NonNull]
        public string mFieldTypeName;

        /// <summary>
        /// Argument order is heuristic, field type name, package name, which differs from the field
        /// order; swapping the last two still compiles, since both are strings.
        /// </summary>
        public ResourceIdHeuristic([NonNull]string resourceIdHeuristic, [NonNull] string fieldTypeName, [NonNull]string packageName)
        {
            this.mResourceIdHeuristic = resourceIdHeuristic;
            this.mFieldTypeName = fieldTypeName;
            this.mPackageName = packageName;
        }
    }
}
