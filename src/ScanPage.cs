/*
 * Holds a scanned page's file ID, rotation turns and DPI, with Copy making a shallow member copy.
 * ScanBook keeps the session's page list in pages.json inside the LocalFiles root, with each
 * page's original picture stored there under its FileId, the SHA-256 of the picture's bytes. Every
 * Add and Change saves a new list and keeps the previous one for Undo; the exports write a turned
 * page as PNG or JPEG, or every page as one PDF of JPEG images sized by each page's DPI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal sealed class ScanPage{public string FileId;public int Turns;public double Dpi;public ScanPage Copy(){return(ScanPage)MemberwiseClone();}}

internal sealed class ScanBook{
 readonly LocalFiles files;readonly string pagesFile;readonly Stack<List<ScanPage>> undo=new Stack<List<ScanPage>>();readonly JavaScriptSerializer json=new JavaScriptSerializer();
 public List<ScanPage> Pages{get;private set;}
 public ScanBook(LocalFiles store){files=store;pagesFile=Path.Combine(files.Root,"pages.json");Pages=File.Exists(pagesFile)?json.Deserialize<List<ScanPage>>(File.ReadAllText(pagesFile)):new List<ScanPage>();}
 string Stored(ScanPage page){return Path.Combine(files.Root,page.FileId);}
 void Commit(List<ScanPage> next){undo.Push(Pages);Pages=next;Keep();}
 void Keep(){byte[] data=Encoding.UTF8.GetBytes(json.Serialize(Pages));LocalFiles.Save(pagesFile,s=>s.Write(data,0,data.Length));}
 // The bytes are read first, so a scanner file can be deleted at once; Image.FromStream refuses what GDI+ cannot read.
 public void Add(string path){byte[] data=File.ReadAllBytes(path);ScanPage page=new ScanPage();using(MemoryStream m=new MemoryStream(data))using(Image img=Image.FromStream(m))page.Dpi=img.HorizontalResolution>0?img.HorizontalResolution:96;using(SHA256 sha=SHA256.Create())page.FileId=BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant();if(!File.Exists(Stored(page)))LocalFiles.Save(Stored(page),s=>s.Write(data,0,data.Length));Commit(new List<ScanPage>(Pages){page});}
 // Turns count clockwise quarter turns; a move past either end changes nothing and leaves nothing to undo.
 public void Change(int index,string action){List<ScanPage> next=Pages.Select(p=>p.Copy()).ToList();if(action=="clear")next.Clear();else if(action=="remove")next.RemoveAt(index);else if(action=="left")next[index].Turns=(next[index].Turns+3)%4;else if(action=="right")next[index].Turns=(next[index].Turns+1)%4;else{int j=index+(action=="up"?-1:action=="down"?1:0);if(j==index)throw new ArgumentException("Unknown page action.");if(j<0||j>=next.Count)return;ScanPage moved=next[index];next[index]=next[j];next[j]=moved;}Commit(next);}
 public void Undo(){if(undo.Count==0)return;Pages=undo.Pop();Keep();}
 // RotateFlipType 0 to 3 are the clockwise turns without a flip.
 public Bitmap Read(int index){ScanPage page=Pages[index];using(MemoryStream m=new MemoryStream(File.ReadAllBytes(Stored(page))))using(Image img=Image.FromStream(m)){Bitmap b=new Bitmap(img);b.RotateFlip((RotateFlipType)page.Turns);return b;}}
 public void ExportImage(int index,string path){files.CheckOutput(path);string ext=Path.GetExtension(path).ToLowerInvariant();using(Bitmap b=Read(index))LocalFiles.Save(path,s=>b.Save(s,ext==".jpg"||ext==".jpeg"?ImageFormat.Jpeg:ImageFormat.Png));}
 /// <summary>
 /// Object 1 is the catalog and 2 the page tree; page i takes objects 3+3i (page), 4+3i (drawing)
 /// and 5+3i (JPEG image). The xref table lists each object's byte offset.
 /// </summary>
 public void ExportPdf(string path){files.CheckOutput(path);using(MemoryStream pdf=new MemoryStream()){List<long> offsets=new List<long>();Put(pdf,"%PDF-1.4\n");
  Obj(pdf,offsets,"<< /Type /Catalog /Pages 2 0 R >>",null);Obj(pdf,offsets,"<< /Type /Pages /Kids ["+string.Join(" ",Enumerable.Range(0,Pages.Count).Select(i=>(3+3*i)+" 0 R"))+"] /Count "+Pages.Count+" >>",null);
  for(int i=0;i<Pages.Count;i++){byte[] jpeg;int w,h;using(Bitmap b=Read(i))using(MemoryStream m=new MemoryStream()){b.Save(m,ImageFormat.Jpeg);jpeg=m.ToArray();w=b.Width;h=b.Height;}string width=Points(w,Pages[i].Dpi),height=Points(h,Pages[i].Dpi);
   Obj(pdf,offsets,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "+width+" "+height+"] /Resources << /XObject << /Im "+(5+3*i)+" 0 R >> >> /Contents "+(4+3*i)+" 0 R >>",null);
   Obj(pdf,offsets,"",Encoding.ASCII.GetBytes("q "+width+" 0 0 "+height+" 0 0 cm /Im Do Q"));Obj(pdf,offsets,"/Type /XObject /Subtype /Image /Width "+w+" /Height "+h+" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode ",jpeg);}
  long xref=pdf.Position;Put(pdf,"xref\n0 "+(offsets.Count+1)+"\n0000000000 65535 f \n"+string.Concat(offsets.Select(o=>o.ToString("D10")+" 00000 n \n"))+"trailer\n<< /Size "+(offsets.Count+1)+" /Root 1 0 R >>\nstartxref\n"+xref+"\n%%EOF\n");
  byte[] data=pdf.ToArray();LocalFiles.Save(path,s=>s.Write(data,0,data.Length));}}
 static string Points(int pixels,double dpi){return(pixels*72/dpi).ToString("0.###",CultureInfo.InvariantCulture);}
 static void Put(Stream s,string text){byte[] b=Encoding.ASCII.GetBytes(text);s.Write(b,0,b.Length);}
 // A stream object carries its extra dictionary entries in entries and gets its /Length here.
 static void Obj(Stream s,List<long> offsets,string entries,byte[] stream){offsets.Add(s.Position);Put(s,offsets.Count+" 0 obj\n"+(stream==null?entries:"<< "+entries+"/Length "+stream.Length+" >>\nstream\n"));if(stream!=null){s.Write(stream,0,stream.Length);Put(s,"\nendstream");}Put(s,"\nendobj\n");}
}
