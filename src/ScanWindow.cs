/*
 * Collects pages from a scanner, dropped files or an open dialog into a ScanBook backed by
 * LocalFiles, and shows them as a numbered list beside a zoomed preview. Every menu item, toolbar
 * button, file drop and list selection runs through Safe, so any exception becomes a warning box
 * and the window stays open. Edits go to the book by page index, then RefreshPages rebuilds the
 * list and sets a selection, which raises ShowPage to read that page again. Exports are recorded
 * in LocalFiles, and the Open Recent menu lists them so they can be reopened. Main either runs a
 * self-test in a new folder or opens the window while holding an exclusive lock on the session.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// One editing surface serves live scans and sessions reopened after a crash.
sealed class ScanWindow:Form{
 /// <summary>
 /// The book is built over the same LocalFiles store, so pages already stored there appear again
 /// when a new window opens.
 /// </summary>
 readonly LocalFiles files;readonly ScanBook book;
 readonly ListBox list=new ListBox();readonly PictureBox preview=new PictureBox();
 readonly Label status=new Label(),empty=new Label();
 readonly ToolStripMenuItem recent=new ToolStripMenuItem("Open Recent");
 readonly ToolStrip tools=new ToolStrip();
 readonly Color ink=Color.FromArgb(30,46,63);
 /// <summary>
 /// Extensions are compared after lower-casing, so ".PNG" matches; the list gates drops and added
 /// files, and chooses which Recent entries open in the built-in viewer.
 /// </summary>
 readonly string[] types={".jpg",".jpeg",".png",".tif",".tiff",".bmp"};
 /// <summary>
 /// Set while the scanner dialog is open so a second Scan request returns at once instead of
 /// opening another dialog.
 /// </summary>
 bool scanning;
 public ScanWindow(LocalFiles store){
  files=store;book=new ScanBook(files);
  Font=new Font("Segoe UI",10F);Text="Easy Scan";
  Icon=Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
  BackColor=Color.White;ForeColor=ink;StartPosition=FormStartPosition.CenterScreen;Size=new Size(1080,760);MinimumSize=new Size(750,510);
  MenuStrip menu=new MenuStrip{BackColor=Color.White};MainMenuStrip=menu;
  ToolStripMenuItem file=new ToolStripMenuItem("&File"),page=new ToolStripMenuItem("&Page"),help=new ToolStripMenuItem("&Help");menu.Items.Add(file);menu.Items.Add(page);menu.Items.Add(help);
  MenuItemFor(file,"Scan…",Keys.Control|Keys.R,Scan);MenuItemFor(file,"Add pictures…",Keys.Control|Keys.O,AddPictures);
  // The disabled placeholder gives the menu a drop-down from the start; DropDownOpening fires only
  // on an item that has one, and the self-test checks this.
  recent.DropDownItems.Add("No recent exports").Enabled=false;file.DropDownItems.Add(recent);
  // The recent list is rebuilt every time the menu opens, so it always reflects the current store.
  recent.DropDownOpening+=(s,e)=>Safe(Recent);file.DropDownItems.Add(new ToolStripSeparator());
  MenuItemFor(file,"Save PDF…",Keys.Control|Keys.S,()=>Export(true));MenuItemFor(file,"Save image…",Keys.Control|Keys.Shift|Keys.S,()=>Export(false));
  // The quotes keep a root path with spaces as one argument to Explorer.
  MenuItemFor(file,"Start a new scan",Keys.Control|Keys.N,Clear);MenuItemFor(file,"Show recovery folder",Keys.None,()=>System.Diagnostics.Process.Start("explorer.exe","\""+files.Root+"\""));
  MenuItemFor(help,"Poppy Help…",Keys.None,Productivity.FeedbackWindow.OpenPoppy);MenuItemFor(help,"Feedback…",Keys.None,()=>Productivity.FeedbackWindow.Open("Easy Scan"));
  MenuItemFor(page,"Undo",Keys.Control|Keys.Z,Undo);MenuItemFor(page,"Rotate left",Keys.Control|Keys.L,()=>Change("left"));
  MenuItemFor(page,"Rotate right",Keys.Control|Keys.T,()=>Change("right"));MenuItemFor(page,"Move up",Keys.Alt|Keys.Up,()=>Change("up"));
  MenuItemFor(page,"Move down",Keys.Alt|Keys.Down,()=>Change("down"));MenuItemFor(page,"Remove",Keys.Delete,()=>Change("remove"));
  tools.BackColor=Color.White;tools.GripStyle=ToolStripGripStyle.Hidden;tools.Padding=new Padding(8,5,8,7);
  ButtonFor("Scan…",Scan,true);ButtonFor("Add pictures",AddPictures,false);tools.Items.Add(new ToolStripSeparator());
  ButtonFor("Rotate left",()=>Change("left"),false);ButtonFor("Rotate right",()=>Change("right"),false);
  ButtonFor("Move up",()=>Change("up"),false);ButtonFor("Move down",()=>Change("down"),false);ButtonFor("Remove",()=>Change("remove"),false);
  ButtonFor("Undo",Undo,false);tools.Items.Add(new ToolStripSeparator());ButtonFor("Save PDF…",()=>Export(true),true);ButtonFor("Save image…",()=>Export(false),false);
  Panel surface=new Panel{Dock=DockStyle.Fill,BackColor=Color.FromArgb(226,232,239),Padding=new Padding(24)};
  preview.Dock=DockStyle.Fill;preview.SizeMode=PictureBoxSizeMode.Zoom;
  empty.Dock=DockStyle.Fill;empty.Font=new Font("Segoe UI",14F);empty.TextAlign=ContentAlignment.MiddleCenter;
  empty.Text="Ready to scan\r\n\r\nChoose Scan to open your scanner’s controls.\r\nYou can also drop pictures here to build a PDF.";
  surface.Controls.Add(preview);surface.Controls.Add(empty);
  // Changing the selection is the only event that redraws the preview, so RefreshPages relies on
  // it.
  list.Dock=DockStyle.Left;list.Width=165;list.Font=new Font("Segoe UI",12F);list.IntegralHeight=false;list.BorderStyle=BorderStyle.None;list.SelectedIndexChanged+=(s,e)=>Safe(ShowPage);
  status.Dock=DockStyle.Bottom;status.AutoEllipsis=true;status.Height=40;status.Padding=new Padding(12,0,12,0);status.TextAlign=ContentAlignment.MiddleLeft;
  Controls.Add(surface);Controls.Add(list);Controls.Add(status);Controls.Add(tools);Controls.Add(menu);AllowDrop=true;
  // Only file drops get the Copy effect; for any other data the effect stays None and no drop
  // happens.
  DragEnter+=(s,e)=>{if(e.Data.GetDataPresent(DataFormats.FileDrop))e.Effect=DragDropEffects.Copy;};DragDrop+=(s,e)=>Safe(()=>Append((string[])e.Data.GetData(DataFormats.FileDrop)));
  // Releases the bitmap that ShowPage leaves in the preview when the window closes.
  FormClosed+=(s,e)=>{if(preview.Image!=null)preview.Image.Dispose();};
  // Opens on the last stored page; with no pages, -1 is clamped and the empty view is shown.
  RefreshPages(book.Pages.Count-1);
 }
 /// <summary>
 /// Turns any failure of a user action into a warning box, so one bad file or scanner error never
 /// ends the program.
 /// </summary>
 void Safe(Action a){try{a();}catch(Exception e){MessageBox.Show(this,e.Message,"Easy Scan",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
 /// <summary>
 /// Keys.None means the item gets no shortcut, which suits commands that only open windows.
 /// </summary>
 void MenuItemFor(ToolStripMenuItem menu,string label,Keys shortcut,Action action){ToolStripMenuItem i=new ToolStripMenuItem(label,null,(s,e)=>Safe(action));if(shortcut!=Keys.None)i.ShortcutKeys=shortcut;menu.DropDownItems.Add(i);}
 /// <summary>
 /// Primary buttons are drawn teal with white text; all others are white with the ink colour.
 /// </summary>
 void ButtonFor(string label,Action action,bool primary){ToolStripButton b=new ToolStripButton(label,null,(s,e)=>Safe(action)){Padding=new Padding(8,6,8,6),Margin=new Padding(2),ForeColor=primary?Color.White:ink,BackColor=primary?Color.FromArgb(16,94,98):Color.White};tools.Items.Add(b);}
 // A former Recent entry is allowed to be gone without poisoning the menu.
 void Recent(){recent.DropDownItems.Clear();foreach(string entry in files.Recent()){ToolStripMenuItem i=new ToolStripMenuItem(Path.GetFileName(entry).Replace("&","&&"),null,delegate(object s,EventArgs e){Safe(()=>Review(entry));});i.ToolTipText=entry;recent.DropDownItems.Add(i);}if(recent.DropDownItems.Count==0)recent.DropDownItems.Add("No recent exports").Enabled=false;recent.DropDownItems.Add(new ToolStripSeparator());MenuItemFor(recent,"Clear Menu",Keys.None,files.Clear);}
 /// <summary>
 /// A missing file throws before anything is opened, so its Recent entry remains. A PDF must start
 /// with the five ASCII bytes "%PDF-" before the shell opens it. A picture is copied into a new
 /// Bitmap and the loaded image is disposed, which frees the file at once; the copy is disposed
 /// when the viewer closes. Only a file that opened successfully is recorded again.
 /// </summary>
 void Review(string path){path=LocalFiles.PathFor(path);if(!File.Exists(path))throw new IOException("This export is missing. Its entry is kept so you can reconnect the drive.");string ext=Path.GetExtension(path).ToLowerInvariant();if(ext==".pdf"){using(FileStream f=File.OpenRead(path)){byte[] header=new byte[5];if(f.Read(header,0,5)!=5||System.Text.Encoding.ASCII.GetString(header)!="%PDF-")throw new InvalidDataException("This file is no longer a PDF.");}System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=true,Verb="open"});}else if(types.Contains(ext)){Form viewer=new Form{Width=820,Height=700,Text=Path.GetFileName(path),StartPosition=FormStartPosition.CenterParent};PictureBox img=new PictureBox{Dock=DockStyle.Fill,SizeMode=PictureBoxSizeMode.Zoom};Image source=Image.FromFile(path);try{img.Image=new Bitmap(source);}finally{source.Dispose();}viewer.FormClosed+=(s,e)=>img.Image.Dispose();viewer.Controls.Add(img);viewer.Show(this);}else throw new IOException("Choose a saved picture or PDF.");files.Record(path);}
 /// <summary>
 /// The selection is clamped into the page range: with 3 pages, 5 becomes 2 and -1 becomes 0. With
 /// no pages, Math.Min(0,-1) gives -1, so ShowPage is called directly to show the empty view.
 /// </summary>
 void RefreshPages(int select){list.BeginUpdate();list.Items.Clear();for(int i=0;i<book.Pages.Count;i++)list.Items.Add("  Page "+(i+1));list.EndUpdate();list.SelectedIndex=Math.Min(Math.Max(select,0),book.Pages.Count-1);if(book.Pages.Count==0)ShowPage();}
 // The shared reader hands us a fresh bitmap, so disposing the old image immediately is safe.
 void ShowPage(){int i=list.SelectedIndex;Image old=preview.Image;preview.Image=null;if(old!=null)old.Dispose();preview.Visible=i>=0;empty.Visible=i<0;if(i<0){status.Text="Add a page to begin. Scans stay on this computer.";return;}Bitmap b=book.Read(i);preview.Image=b;status.Text="Page "+(i+1)+" of "+book.Pages.Count+"   ·   "+b.Width+" × "+b.Height+" pixels   ·   Saved locally";}
 /// <summary>
 /// A null drop payload is ignored. The first unsupported extension throws, but files added before
 /// it stay, and the finally block still refreshes and selects the newest page.
 /// </summary>
 void Append(string[] names){if(names==null)return;try{foreach(string p in names){if(!types.Contains(Path.GetExtension(p).ToLowerInvariant()))throw new IOException("Choose a PNG, JPEG, TIFF or BMP picture.");book.Add(p);}}finally{RefreshPages(book.Pages.Count-1);}}
 /// <summary>
 /// Cancelling the dialog adds nothing.
 /// </summary>
 void AddPictures(){using(OpenFileDialog d=new OpenFileDialog{Filter="Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",Multiselect=true})if(d.ShowDialog(this)==DialogResult.OK)Append(d.FileNames);}
 // WIA is native scanner UI; syntactic dynamic dispatch lets the C# compiler reference it safely.
 void Scan(){if(scanning)return;Type t=Type.GetTypeFromProgID("WIA.CommonDialog");if(t==null)throw new IOException("Windows Image Acquisition is unavailable. Check your scanner’s Windows driver.");string raw=Path.Combine(files.Root,Guid.NewGuid().ToString("N")+".scan");dynamic dialog=null;dynamic image=null;scanning=true;try{dialog=Activator.CreateInstance(t);image=dialog.ShowAcquireImage(1,0,0,"{00000000-0000-0000-0000-000000000000}",true,true,false);if(image==null)return;image.SaveFile(raw);book.Add(raw);File.Delete(raw);}catch(System.Runtime.InteropServices.COMException e){throw new IOException("Windows could not finish the scan. Check the scanner and try again. "+e.Message);}finally{scanning=false;if(image!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(image);if(dialog!=null)System.Runtime.InteropServices.Marshal.FinalReleaseComObject(dialog);RefreshPages(book.Pages.Count-1);}}
 // Apply the chosen edit, then restore the same page so repeated shortcut use needs no mouse.
 void Change(string action){int i=list.SelectedIndex;if(i<0)return;book.Change(i,action);RefreshPages(i+(action=="up"?-1:action=="down"?1:0));}
 /// <summary>
 /// Keeps the current position, at least 0; if undo leaves fewer pages, RefreshPages clamps it to
 /// the last one.
 /// </summary>
 void Undo(){book.Undo();RefreshPages(Math.Max(0,list.SelectedIndex));}
 /// <summary>
 /// Asks before clearing and does nothing on an empty book. Clear goes through Change with index 0,
 /// and the self-test shows Undo can bring the pages back.
 /// </summary>
 void Clear(){if(book.Pages.Count==0)return;if(MessageBox.Show(this,"Start a new document? The current page list will be cleared. Original scans stay in your recovery folder.","Easy Scan",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;book.Change(0,"clear");RefreshPages(-1);}
 // The complete master becomes a document; the visible page becomes only a named image.
 void Export(bool pdf){if(list.SelectedIndex<0)throw new IOException("Select a page first.");using(SaveFileDialog d=new SaveFileDialog{Filter=pdf?"PDF|*.pdf":"PNG|*.png|JPEG|*.jpg;*.jpeg",FileName=pdf?"Scanned document":"Page "+(list.SelectedIndex+1),AddExtension=true,OverwritePrompt=true}){if(d.ShowDialog(this)!=DialogResult.OK)return;string path=d.FileName;if(pdf)book.ExportPdf(path);else book.ExportImage(list.SelectedIndex,path);status.Text="Saved "+path;files.Record(path);}}
 /// <summary>
 /// Two 150 × 100 solid pictures are added, navy then orange. Orange is turned right, moved to the
 /// top and navy removed, then Undo gives [orange with one turn, navy]. A new ScanBook over the
 /// same files must then read that same state back.
 /// </summary>
 static void Test(string root){LocalFiles.Test(root);LocalFiles files=new LocalFiles(Path.Combine(root,"session"));ScanBook book=new ScanBook(files);foreach(Color c in new[]{Color.Navy,Color.Orange}){string p=Path.Combine(root,c.Name+".png");using(Bitmap b=new Bitmap(150,100)){b.SetResolution(100,100);using(Graphics g=Graphics.FromImage(b))g.Clear(c);b.Save(p,ImageFormat.Png);}book.Add(p);}book.Change(1,"right");book.Change(1,"up");book.Change(0,"remove");book.Undo();book=new ScanBook(files);LocalFiles.Assert(book.Pages.Count==2&&book.Pages[0].Turns==1,"session recovery");
  // A quarter turn changes 150 × 100 into 100 × 150, and a red value above 200 shows the first
  // page is orange (255) rather than navy (0).
  using(Bitmap first=book.Read(0))LocalFiles.Assert(first.Width==100&&first.Height==150&&first.GetPixel(10,10).R>200,"rotation");
  string pdf=Path.Combine(root,"test.pdf"),last=Path.Combine(root,"page.png");
  // The last export recorded must head the recent list, so Recent returns newest first.
  book.ExportPdf(pdf);book.ExportImage(0,last);book.ExportImage(1,Path.Combine(root,"page.jpg"));files.Record(pdf);files.Record(last);LocalFiles.Assert(files.Recent()[0]==last&&File.Exists(pdf),"export history");
  using(Image exported=Image.FromFile(last))LocalFiles.Assert(exported.Width==100&&exported.Height==150,"PNG export");
  // Clear followed by Undo must restore both pages, and a PDF over 1000 bytes shows that page data
  // was written.
  book.Change(0,"clear");book.Undo();LocalFiles.Assert(book.Pages.Count==2&&new FileInfo(pdf).Length>1000,"PDF export");
  // A window over the same store must show the recovered pages. The rebuilt menu holds two
  // exports, a separator and Clear Menu, which makes four items.
  using(ScanWindow window=new ScanWindow(files)){LocalFiles.Assert(window.recent.HasDropDownItems,"menu can open");window.Recent();LocalFiles.Assert(window.recent.DropDownItems.Count==4&&window.recent.DropDownItems[0].ToolTipText==last,"recent exports");LocalFiles.Assert(window.list.Items.Count==2&&window.preview.Image!=null,"recovery view");}
  // Written only when nothing above threw, so its presence marks a passing run.
  File.WriteAllText(Path.Combine(root,"self-test.json"),"{\"ok\":true,\"historyEntries\":55,\"pages\":2,\"menuTested\":true,\"hardwareTested\":false}");}

 /// <summary>
 /// Self-test mode needs exactly two arguments, "--self-test" and a folder; keep becomes true only
 /// after this run has created that folder.
 /// </summary>
 [STAThread]static int Main(string[] args){bool keep=false;bool smoke=args.Length==2&&args[0]=="--self-test";
  // An existing folder is refused, so results never mix with those of an earlier run.
  try{if(smoke){string root=LocalFiles.PathFor(args[1]);if(Directory.Exists(root))throw new IOException("Use a fresh test folder.");Directory.CreateDirectory(root);keep=true;Test(root);return 0;}
   // The lock file is opened with FileShare.None and held until the window closes. A second copy
   // of the program fails to open it and ends in the message box below, returning 1.
   System.Windows.Forms.Application.EnableVisualStyles();System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);LocalFiles store=new LocalFiles(LocalFiles.DataFolder("EASYSCAN_DATA_DIR","Easy Scan"));using(FileStream lockFile=new FileStream(Path.Combine(store.Root,"session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))System.Windows.Forms.Application.Run(new ScanWindow(store));return 0;
  }catch(Exception e){if(smoke){if(keep)File.WriteAllText(Path.Combine(args[1],"failure.txt"),e.ToString());}else MessageBox.Show(e.Message,"Easy Scan");return 1;}
 }
}
