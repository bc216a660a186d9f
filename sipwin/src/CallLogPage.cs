/*
 * Shows call logs as a thumbnail list, newest first, beside a video area that plays the selected
 * entry's video or image. Add, Remove and Update run on the UI thread. They keep two maps in step:
 * log ID to list item, and list item to log, which the sorter and event handlers read. The delete
 * buttons only mark logs with SetDeleted. Rows leave the list only through Remove.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using LanteVio;
using LanteVio.Localisation;

namespace sipwin
{
	/// <summary>Calllist Pagecontrol</summary>
	public class CallLogPage :Page
	{
		private CTable _Table;
		private PictureBox _Box;
		private ListView _List;
		/// <summary>
		/// Shared by reference with the sorter, so SetItem must add an item here before that item
		/// joins the list and gets compared.
		/// </summary>
		private Dictionary<ListViewItem,CallLog> _Logs=new Dictionary<ListViewItem,CallLog>();
		/// <summary>
		/// Lets Remove and Update find rows by log ID. Dictionary.Add makes Add throw on a
		/// duplicate ID.
		/// </summary>
		private Dictionary<int,ListViewItem> _Items=new Dictionary<int,ListViewItem>();
		private VlcVideoPlayer _Player;
		private CTable _TopTable;
		private CTable _ButtonTable;
		private Button _Stop;
		private Button _Delete;
		private Button _DeleteAll;
		/// <summary>class comperer</summary>
		private class CallLogComparer :System.Collections.IComparer
		{
			private Dictionary<ListViewItem,CallLog> _Logs;
			/// <summary>class ctor</summary>
			/// <param name="logs">call logs</param>
			public CallLogComparer(Dictionary<ListViewItem,CallLog> logs)
			{
				_Logs=logs;
			}
			public int Compare(object x,object y)
			{
				ListViewItem a=(ListViewItem)x;
				ListViewItem b=(ListViewItem)y;
				// Arguments are swapped, b before a, so later times sort first and the newest call
				// is at the top.
				return _Logs[b].Time.CompareTo(_Logs[a].Time);
			}
		}
		/// <summary>
		/// Container class for calllist gui
		/// </summary>
		public CallLogPage() :base()
		{
			_Box=Resources.BuildScreen();
			_Stop=new Button();
			_DeleteAll=new Button();
			_Delete=new Button();
			_Stop.Text=Language.Translate("Stop");
			_Delete.Text=Language.Translate("Löschen");
			_DeleteAll.Text=Language.Translate("Alle Löschen");
			_Stop.Dock=DockStyle.Fill;
			_Delete.Dock=DockStyle.Fill;
			_DeleteAll.Dock=DockStyle.Fill;
			_Stop.Click+=delegate(Object sender,EventArgs e)
			{
				_Player.Stop();
			};
			_Delete.Click+=delegate(Object sender,EventArgs e)
			{
				DeleteSelected();
			};
			_DeleteAll.Click+=delegate(Object sender,EventArgs e)
			{
				_Player.Stop();
				if (MessageBox.Show(Language.Translate("Möchten Sie wirklich alle Einträge löschen?"),Language.Translate("Alle Löschen"),MessageBoxButtons.YesNo)==DialogResult.Yes)
				{
					// Only flags each log. The list and both maps stay unchanged here.
					foreach (KeyValuePair<ListViewItem,CallLog> kp in _Logs)
					{
						kp.Value.SetDeleted();
					}
				}
			};
			_List=new ListView();
			_List.View=View.LargeIcon;
			_List.LargeImageList=new ImageList();
			_List.LargeImageList.ImageSize=new Size(64,64);
			_List.LargeImageList.ColorDepth=ColorDepth.Depth24Bit;
			_List.Dock=DockStyle.Fill;
			_List.MultiSelect=false;
			_List.KeyDown+=delegate(Object sender,KeyEventArgs e)
			{
				if (e.KeyCode==Keys.Delete) DeleteSelected();
			};
			_List.ListViewItemSorter=new CallLogComparer(_Logs);
			_TopTable=new CTable(Orientation.Horizontal);
			_ButtonTable=new CTable(Orientation.Vertical);
			_ButtonTable.AddControls(_Stop);
			_ButtonTable.AddControls(_Delete);
			_ButtonTable.AddControls(_DeleteAll);
			_Table=new CTable(Orientation.Vertical);
			_Table.AddControls(60f,_Box);
			_Table.AddControls(40f,_List);
			_TopTable.AddControls(20f,_ButtonTable);
			_TopTable.AddControls(80f,_Table);
			Controls.Add(_TopTable);
			// The player draws into the preview box's window. Reading Handle creates that window
			// if it does not exist yet.
			_Player=new VlcVideoPlayer(_Box.Handle);
			_List.ItemSelectionChanged+=
			 delegate(Object s,ListViewItemSelectionChangedEventArgs e)
			 {
					 // The event fires for deselection as well; only the newly selected row is
					 // marked viewed and played.
					 if (!e.IsSelected) return;
					 CallLog log=_Logs[e.Item];
					 log.SetViewed();
					 // The video URL is preferred. The image URL is played when the video URL is
					 // null or empty.
					 if (!string.IsNullOrEmpty(log.VideoUrl)) _Player.Play(log.VideoUrl);
					 else _Player.Play(log.ImageUrl);
			 };
			_Box.Click+=delegate(Object sender,EventArgs e)
			{
				_Player.Stop();
			};
		}
		/// <summary>remove all logs</summary>
		public void Clear()
		{
			_Items.Clear();
			_Logs.Clear();
			_List.Items.Clear();
			_List.LargeImageList.Images.Clear();
		}
		/// <summary>delete selected log</summary>
		private void DeleteSelected()
		{
			_Player.Stop();
			foreach (ListViewItem item in _List.SelectedItems)
			{
				CallLog log=_Logs[item];
				log.SetDeleted();
			}
		}
		/// <summary>translate item</summary>
		/// <param name="item">list vew item</param>
		/// <param name="log">call log</param>
		private void SetItem(ListViewItem item,CallLog log)
		{
			_Logs[item]=log;
			item.Text=log.Time.ToString();
			// Unviewed logs are bold and logs with video are italic. A viewed log without video
			// gets style 0, which is regular.
			FontStyle fs=log.Viewed==false?FontStyle.Bold:0;
			if (!string.IsNullOrEmpty(log.VideoUrl)) fs|=FontStyle.Italic;
			item.Font=new Font(item.Font,fs);
		}
		private delegate void OnLogDelegate(List<CallLog> logs);
		/// <summary>Add logs</summary>
		/// <param name="logs">list of logs</param>
		public void Add(List<CallLog> logs)
		{
			if (InvokeRequired)
			{
				// Re-runs on the UI thread and blocks until it finishes, because the list and
				// image list must be changed there.
				Invoke(new OnLogDelegate(Add),logs);
				return;
			}
			foreach (CallLog log in logs)
			{
				ListViewItem item=new ListViewItem();
				// The log ID as text is the image key, so Remove can drop the thumbnail by the
				// same key. With no preview, the key matches no image.
				item.ImageKey=log.ID.ToString();
				if (log.Preview!=null) _List.LargeImageList.Images.Add(item.ImageKey,log.Preview);
				SetItem(item,log);
				_Items.Add(log.ID,item);
				_List.Items.Add(item);
			}
		}
		/// <summary>Remove logs</summary>
		/// <param name="logs">list of logs</param>
		public void Remove(List<CallLog> logs)
		{
			if (InvokeRequired)
			{
				Invoke(new OnLogDelegate(Remove),logs);
				return;
			}
			foreach (CallLog log in logs)
			{
				// An ID that was never added throws KeyNotFoundException.
				ListViewItem item=_Items[log.ID];
				_List.Items.Remove(item);
				_List.LargeImageList.Images.RemoveByKey(item.ImageKey);
				_Logs.Remove(item);
				_Items.Remove(log.ID);
			}
		}
		/// <summary>Update logs</summary>
		/// <param name="logs">list of logs</param>
		public void Update(List<CallLog> logs)
		{
			if (InvokeRequired)
			{
				Invoke(new OnLogDelegate(Update),logs);
				return;
			}
			foreach (CallLog log in logs) SetItem(_Items[log.ID],log);
		}
		/// <summary>On page active changed</summary>
		/// <param name="active">status</param>
		public override void onPageActiveChanged(bool active)
		{
			// Stops playback when the page is left. Becoming active does nothing.
			if (!active) _Player.Stop();
		}
	}
}
