/*
 * Orders WalletLinkObject instances by ascending TargetVisitStamp for untyped sorts and searches,
 * and the shared Singleton means callers need not create new instances.
 */
using System.Collections;

namespace Galvira.BranoRel.Model
{
  public class WalletObjectTargetVisitStampComparer : IComparer
  {
    int IComparer.Compare(object x, object y)
    {
      // Any other argument type fails these casts with InvalidCastException. The explicit
      // comparisons below avoid the overflow that subtracting the two stamps could give.
      WalletLinkObject a = (WalletLinkObject)x;
      WalletLinkObject b = (WalletLinkObject)y;
      int nTargetVisitStamp1 = a.TargetVisitStamp;
      int nTargetVisitStamp2 = b.TargetVisitStamp;
      if (nTargetVisitStamp1 < nTargetVisitStamp2) {
        return -1;
      } else if (nTargetVisitStamp1 > nTargetVisitStamp2) {
        return 1;
      }
      return 0;
    }

    public static WalletObjectTargetVisitStampComparer Singleton
        = new WalletObjectTargetVisitStampComparer();
  }
}
