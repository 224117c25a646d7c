/*
 * Builds a modal feedback form in which the user drafts an issue or recommendation and then sends
 * it through the submit delegate, saves it through the SuiteFeedback store, or copies it to the
 * clipboard. The saved-report list is refilled from the store when the form is first shown and
 * after every save. While a send is awaited, a shared sending flag blocks a second send and user
 * closing, and the input controls stay disabled. It also locates and launches the bundled help
 * page.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Productivity
{
	internal sealed class FeedbackWindow:Form
	{
		/// <summary>
		/// Fields are all set in the constructor; pending holds the submission being sent and
		/// survives a failed send so a retry can reuse it.
		/// </summary>
		readonly SuiteFeedback store;readonly string product;
		readonly ComboBox kind;readonly TextBox author,draft;readonly Label status;readonly FlowLayoutPanel actions;
		readonly ComboBox saved;readonly TextBox preview;readonly Button send;
		readonly Func<FeedbackSubmission,Task<bool>> submit;FeedbackSubmission pending;bool sending;
		static TextBox TextArea(string label,bool readOnly)
		{
			return new TextBox{Multiline=true,AcceptsReturn=true,MaxLength=0,ReadOnly=readOnly,
				ScrollBars=ScrollBars.Vertical,AccessibleName=label};
		}
		static Button ActionButton(string label,Action action)
		{
			Button b=new Button{Text=label,AutoSize=true,
				AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(6,3,6,3)};
			b.Click+=delegate{action();};return b;
		}
		static void Row(TableLayoutPanel table,Control item,float weight)
		{
			// RowCount++ yields the old count, so each call appends the control to a new bottom
			// row.
			int r=table.RowCount++;
			// Weight 0 sizes the row to its content; the draft (55) and preview (45) rows split
			// the leftover height between them.
			table.RowStyles.Add(weight==0?new RowStyle(SizeType.AutoSize):new RowStyle(SizeType.Percent,weight));
			item.Dock=DockStyle.Fill;table.Controls.Add(item,0,r);
		}
		/// <summary>
		/// Uses the submission's own SendAsync as the default delivery.
		/// </summary>
		internal FeedbackWindow(string app,string root):this(app,root,
			report=>report.SendAsync()){}
		internal FeedbackWindow(string app,string root,Func<FeedbackSubmission,Task<bool>> submit)
		{
			actions=new FlowLayoutPanel{AutoSize=true};
			product=app;this.submit=submit;store=new SuiteFeedback(root,app);
			Text=app+" feedback";Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;
			AutoScaleMode=AutoScaleMode.Dpi;MinimumSize=new Size(400,440);ClientSize=new Size(565,610);
			kind=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};kind.Items.AddRange(new object[]{"Issue","Recommendation"});kind.SelectedIndex=0;
			kind.AccessibleName="Feedback type";
			author=new TextBox{MaxLength=0,AccessibleName="Your name (optional)"};
			draft=TextArea("Feedback",false);status=new Label{AutoSize=true};
			saved=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,AccessibleName="Saved feedback"};
			preview=TextArea("Saved report",true);
			TableLayoutPanel t=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),
				ColumnCount=1,RowCount=0,AutoScroll=true};Controls.Add(t);
			Label note=new Label{
				Text="Send feedback shares the app name, feedback type, message, optional name and a random report ID"+
				" with the suite's feedback server. No files are attached. Save on device keeps your report here only.",
				AutoSize=true,MaximumSize=new Size(510,0)};Row(t,note,0);
			Row(t,kind,0);Row(t,new Label{Text="What should we know?",AutoSize=true},0);
			draft.MinimumSize=new Size(0,78);Row(t,draft,55);
			Row(t,new Label{Text="Your name (optional)",AutoSize=true},0);Row(t,author,0);
			send=ActionButton("Send feedback",async()=>await SendReport());
			send.BackColor=SystemColors.Highlight;send.ForeColor=SystemColors.HighlightText;
			actions.Controls.Add(send);
			actions.Controls.Add(ActionButton("Save on device",SaveReport));
			actions.Controls.Add(ActionButton("Copy to share",delegate{Share(kind.Text,author.Text,draft.Text);}));
			Button c=ActionButton("Close",Close);actions.Controls.Add(c);CancelButton=c;
			// Blocks only user closing during a send; other close reasons still go through, which
			// is why SendReport checks for disposal after its await.
			FormClosing+=delegate(object sender,FormClosingEventArgs args)
			{
				if(sending&&args.CloseReason==CloseReason.UserClosing)args.Cancel=true;
			};
			Row(t,actions,0);Row(t,status,0);
			Row(t,new Label{Text="Saved feedback",AutoSize=true},0);Row(t,saved,0);
			saved.SelectedIndexChanged+=delegate{
				SuiteFeedback.Report r=saved.SelectedItem as SuiteFeedback.Report;
				preview.Text=r==null?"":r.message;};
			preview.MinimumSize=new Size(0,60);Row(t,preview,45);
			Row(t,ActionButton("Copy saved report",delegate{
				SuiteFeedback.Report r=saved.SelectedItem as SuiteFeedback.Report;
				// Any stored kind other than "issue" is shown as Recommendation.
				if(r!=null)Share(r.kind=="issue"?"Issue":"Recommendation",r.name,r.message);}),0);
			// Loading waits for Shown so the store is read only once the window exists, and read
			// errors appear in the status label.
			Shown+=delegate{Reload();draft.Focus();};
		}
		void Reload()
		{
			try
			{
				// Read runs before the list is cleared, so a failing read leaves the current list
				// and preview as they were.
				var reports=store.Read();saved.Items.Clear();preview.Clear();
				foreach(SuiteFeedback.Report r in reports)saved.Items.Add(r);
				if(reports.Count>0)saved.SelectedIndex=0;else preview.Text="No feedback saved yet.";
			}
			catch{status.Text="Could not read saved feedback. Existing files are unchanged.";}
		}
		void Share(string type,string name,string message)
		{
			// This also handles blank saved reports, and it moves focus to the draft box even when
			// the copy came from the saved list.
			if(string.IsNullOrWhiteSpace(message)){status.Text="Write your feedback first.";draft.Focus();return;}
			try
			{Clipboard.SetText(product+" · "+type+"\r\n"+(string.IsNullOrWhiteSpace(name)?"":name.Trim()+"\r\n")+
				message.Trim());status.Text="Copied. Paste it into a message to share.";}
			catch{status.Text="Could not copy. Select the text to copy it manually.";}
		}
		internal async Task SendReport()
		{
			// The sending check stops a second click from starting a parallel send while one is
			// awaited.
			if(sending)return;string message=draft.Text.Trim();string name=author.Text.Trim();
			string type=kind.SelectedIndex==0?"issue":"recommendation";
			if(message.Length==0){status.Text="Write your feedback first.";draft.Focus();return;}
			// A retry with unchanged fields keeps the earlier submission object when Matches
			// accepts the current values, and any edit makes a new one.
			if(pending==null||!pending.Matches(type,name,message))
				pending=new FeedbackSubmission(product,type,name,message);
			sending=true;actions.Enabled=kind.Enabled=author.Enabled=draft.Enabled=false;
			status.Text="Sending feedback...";bool delivered;
			// Any exception from the delegate counts as undelivered, so the controls are always
			// re-enabled.
			try{delivered=await submit(pending);}catch{delivered=false;}sending=false;
			// The window may have been closed during the await, and then its controls must not be
			// touched.
			if(IsDisposed||Disposing)return;
			actions.Enabled=kind.Enabled=author.Enabled=draft.Enabled=true;
			if(delivered)
			{
				pending=null;draft.Clear();status.Text="Feedback received. Thank you.";
			}
			else
			{
				status.Text="Delivery unconfirmed. Try sending again or save on this device.";
				send.Focus();
			}
		}
		void SaveReport()
		{
			if(string.IsNullOrWhiteSpace(draft.Text)){status.Text="Write your feedback first.";draft.Focus();return;}
			try
			{
				store.Save(kind.SelectedIndex==0?"issue":"recommendation",author.Text,draft.Text);
				// The pending submission is dropped once the draft is saved, so a later send
				// starts a new one.
				pending=null;draft.Clear();status.Text="Saved on this device.";Reload();
			}
			catch{status.Text="Could not save. Copy your feedback or try again.";}
		}
		internal static void Open(string product)
		{
			try
			{
				// The environment variable, when set, replaces the per-user local application data
				// folder.
				string root=Environment.GetEnvironmentVariable("SUITE_FEEDBACK_DATA_DIR")??Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),product);
				using(FeedbackWindow window=new FeedbackWindow(product,root))window.ShowDialog();
			}
			catch{MessageBox.Show("Feedback could not open.",product);}
		}
		internal static ProcessStartInfo PoppyPage()
		{
			string guide=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Poppy Help.html");
			// A UNC location, a directory or a reparse point makes this throw, as does a missing
			// file through File.GetAttributes, and OpenPoppy turns each of these into a message
			// box.
			if(new Uri(guide).IsUnc)throw new IOException();
			FileAttributes attributes=File.GetAttributes(guide);
			if((attributes&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0)throw new IOException();
			return new ProcessStartInfo(guide){UseShellExecute=true};
		}
		internal static void OpenPoppy()
		{
			// The returned Process, which may be null, is disposed at once, because the page only
			// needs launching through the shell.
			try{using(Process.Start(PoppyPage())){}}
			catch{MessageBox.Show("Could not open Poppy Help. Keep Poppy Help.html next to the program and choose a default browser for HTML files.","Poppy Help");}
		}
	}
}
