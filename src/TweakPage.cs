/*
 * The 优化开关 page: one TweakRow per Tweak.All item in a ScrollBox. Flipping a switch only marks
 * the row pending (tag 待应用); 应用更改 sets every pending row's tweak on a background task, then
 * clears the pending state, rereads every row on the UI thread and reports through the owner's
 * status text how many took effect, with Sys.LastError for those that failed. 重新读取 drops the
 * pending changes and shows the live state again.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;

namespace SwiftTune
{
    internal class TweakPage : UserControl
    {
        MainForm owner;
        FlowLayoutPanel flow;
        List<TweakRow> rows = new List<TweakRow>();
        Button bApply;

        public TweakPage(MainForm o) {
            owner = o;
            BackColor = Theme.Bg;
            var outer = new StackPanel();
            outer.Dock = DockStyle.Fill;
            Controls.Add(outer);

            var bar = new Panel();
            bar.Dock = DockStyle.Top; bar.Height = 52; bar.BackColor = Theme.Bg;
            bApply = Ui.FlatButton("应用更改", Theme.Accent, Color.White); bApply.Width = 100; bApply.Location = new Point(0, 5);
            var bReload = Ui.FlatButton("重新读取", null, null); bReload.Width = 100; bReload.Location = new Point(108, 5);
            var info = new Label(); info.Text = "切换开关后点「应用更改」才会写入系统"; info.Font = Theme.Small; info.ForeColor = Theme.Muted; info.BackColor = Theme.Bg; info.AutoSize = true;
            info.Location = new Point(222, 16);
            bar.Controls.Add(bApply); bar.Controls.Add(bReload); bar.Controls.Add(info);
            outer.AddRow(bar, 52);

            var scroll = new ScrollBox(); scroll.Dock = DockStyle.Fill; outer.AddRow(scroll, -1);
            flow = scroll.Flow;
            foreach (Tweak t in Tweak.All) {
                var row = new TweakRow(t); row.Width = 700;
                row.Changed += delegate (object s, EventArgs e) { TweakRow r = (TweakRow)s; r.SetPending(r.Sw.IsOn); };
                rows.Add(row); flow.Controls.Add(row);
            }
            // Stretches every row to the panel's inner width, as CleanPage does with its cards.
            flow.Resize += delegate { int w = flow.ClientSize.Width - flow.Padding.Horizontal - 20; if (w < 300) w = 300; foreach (Control c in flow.Controls) c.Width = w; };

            bApply.Click += delegate { Apply(); };
            bReload.Click += delegate { foreach (TweakRow r in rows) r.ClearPending(); SyncAll(); owner.SetStatus("已重新读取全部优化项的当前状态"); };
        }

        public void ActivatePage() { SyncAll(); }

        public void SyncAll() { foreach (TweakRow r in rows) r.Sync(); }

        internal void Apply() {
            var todo = new List<TweakRow>();
            foreach (TweakRow r in rows) if (r.Pending) todo.Add(r);
            if (todo.Count == 0) { owner.SetStatus("没有待应用的更改"); return; }
            var want = new bool[todo.Count];
            for (int i = 0; i < todo.Count; i++) want[i] = todo[i].PendingValue;
            bApply.Enabled = false; Cursor = Cursors.WaitCursor;
            Task.Factory.StartNew(() => {
                var fails = new List<string>();
                for (int i = 0; i < todo.Count; i++) {
                    Sys.LastError = "";
                    bool ok = false;
                    try { ok = todo[i].T.Set(want[i]); } catch (Exception ex) { Sys.LastError = ex.Message; }
                    if (!ok) fails.Add(todo[i].T.Name + (Sys.LastError.Length > 0 ? "（" + Sys.LastError + "）" : ""));
                }
                return fails;
            }).ContinueWith(prev => {
                bApply.Enabled = true; Cursor = Cursors.Default;
                foreach (TweakRow r in todo) r.ClearPending();
                SyncAll();
                List<string> fails = prev.Result;
                owner.SetStatus("已应用 " + (todo.Count - fails.Count) + " / " + todo.Count + " 项"
                    + (fails.Count > 0 ? "，失败：" + string.Join("；", fails.ToArray()) : ""));
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
    }
}
