/*
 * Reverses the order of any wrapped IComparer by passing it the two arguments swapped, so an
 * ascending comparer sorts descending.
 */
using System;
using System.Collections;

namespace Galvira.BranoRel.Model
{
  public class CompareResultNegator : IComparer
  {
    IComparer m_aComparer;

    #region Public methods

    public CompareResultNegator(IComparer aComparer)
    {
      if (aComparer == null) throw new ArgumentNullException();
      m_aComparer = aComparer;
    }

    int IComparer.Compare(object x, object y)
    { return m_aComparer.Compare(y, x); }

    #endregion
  }
}
