/*
 * Orders ListView items by their Text, ignoring case and using invariant culture comparison rules.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace EFTServer
{
   class ListViewItemComparer : IComparer
   {
      public int Compare(object x, object y)
      {
         ListViewItem item1 = (ListViewItem)x;
         ListViewItem item2 = (ListViewItem)y;

         return String.Compare(item1?.Text, item2?.Text, StringComparison.InvariantCultureIgnoreCase);
      }
   }
}
