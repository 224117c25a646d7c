/*
 * Holds a scanned page's file ID, rotation turns and DPI, with Copy making a shallow member copy.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class ScanPage{public string FileId;public int Turns;public double Dpi;public ScanPage Copy(){return(ScanPage)MemberwiseClone();}}
