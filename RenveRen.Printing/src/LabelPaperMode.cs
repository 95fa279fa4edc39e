/*
 * Declares the label paper layouts, each pinned to an explicit integer from 0 to 4.
 */
using System.Drawing.Printing;
using ZXing;
using ZXing.Common;

namespace RenveRen.Printing
{
    public enum LabelPaperMode
    {
        Individual = 0,
        Ticket58 = 1,
        Ticket80 = 2,
        Letter = 3,
        A4 = 4,
    }
}
