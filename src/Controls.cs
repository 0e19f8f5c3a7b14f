/*
 * Dark-themed, self-painted WinForms controls that are stacked into pages. ScrollBox hosts a
 * top-down FlowLayoutPanel and scrolls it itself by moving the panel and drawing its own thumb.
 * StackPanel places its rows by hand, giving each a fixed height or an equal share of what is
 * left. DarkTable sizes its ListView columns by weight and then repaints a separate header panel
 * from those same widths. TweakRow is a Card that holds labels and a ToggleSwitch, passes the
 * switch's changes on as its own event, and keeps a pending value that overrides the live one
 * until it is cleared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SwiftTune {
    // 通用：圆角卡片，自绘底色+轮廓，子控件叠在上面
    internal class Card : Panel {
        /// <summary>
        /// Corner radius and fill read by OnPaint; subclasses such as TweakRow set them in their
        /// constructor.
        /// </summary>
        public int Radius = 10;
        public Color Fill = Theme.Card;
        public Card() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Anything outside the filled path shows BackColor, so it is set to the page
            // background rather than the card colour.
            BackColor = Theme.Bg;
        }
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Width-1 and Height-1 keep the right and bottom antialiased edge inside the client
            // area.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var p = Ui.Round(r, Radius)) using (var f = new SolidBrush(Fill)) e.Graphics.FillPath(f, p);
            base.OnPaint(e);
        }
    }

    // 自绘滚动容器：隐藏系统滚动条、顶部对齐不会因自动滚动而留白，
    // 滚动只由本类自行处理，Flow 高度恒等于内容高度（不会因减去滚动条变宽→换行→高度变化）
    internal class ScrollBox : Panel {
        /// <summary>
        /// Strip on the right kept free for the thumb; Flow is this much narrower than the client
        /// area.
        /// </summary>
        const int BarW = 6;
        public readonly FlowLayoutPanel Flow;
        /// <summary>
        /// off is the scroll position in pixels (Flow.Top = -off); maxOff is content height minus
        /// client height, never below 0.
        /// </summary>
        int off, maxOff;
        bool drag;
        /// <summary>
        /// Mouse Y and offset at press time; dragging is measured relative to them.
        /// </summary>
        int dragY, dragOff;
        /// <summary>
        /// Guards against reentry, since setting Flow.Height or Width raises Flow.Layout, which
        /// calls UpdateExtent again.
        /// </summary>
        bool inExtent;
        public ScrollBox() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Flow = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = false, AutoSize = false,
                BackColor = Theme.Bg, Padding = new Padding(0, 2, 0, 2), Margin = new Padding(0),
                Location = new Point(0, 0)
            };
            // Any added, removed or re-laid-out child recomputes the extent and clamps the offset.
            Flow.ControlAdded += (s, ev) => UpdateExtent();
            Flow.ControlRemoved += (s, ev) => UpdateExtent();
            Flow.Layout += (s, ev) => UpdateExtent();
            Controls.Add(Flow);
        }
        void ApplyScroll() {
            // Scrolling just shifts the Flow upward; AutoScroll is never involved.
            Flow.Top = -off;
            Invalidate(true);
            Flow.Invalidate(true);
            // Paints synchronously so wheel and drag moves show at once.
            Update();
        }
        // 内容高度由子控件高度与外边距算出（不依赖 ScrollableSize）；同时保证 Flow.Width 恒定
        public void UpdateExtent() {
            if (inExtent) return;
            inExtent = true;
            try {
                // Example: padding 2+2 and two rows of height 66 with bottom margin 8 give
                // 4+74+74=152; in a client 100 high, maxOff is 52.
                int wantH = Flow.Padding.Vertical;
                foreach (Control ch in Flow.Controls) wantH += ch.Height + ch.Margin.Vertical;
                // An empty list still keeps Flow at least 1 pixel high.
                if (wantH < 1) wantH = 1;
                if (Flow.Height != wantH) Flow.Height = wantH;
                maxOff = Math.Max(0, wantH - ClientSize.Height);
                // Clamps the offset after the content shrinks or the client grows.
                if (off > maxOff) off = maxOff;
                if (off < 0) off = 0;
                int wantW = Math.Max(0, ClientSize.Width - BarW);
                if (Flow.Width != wantW) { Flow.Width = wantW; }
                ApplyScroll();
            } finally { inExtent = false; }
        }
        // 切回该面板时滚回顶部
        public void ScrollToTop() { off = 0; UpdateExtent(); }
        // 切到该面板时滚到底（日志页默认看最新一条）
        public void ScrollToEnd() { UpdateExtent(); off = maxOff; ApplyScroll(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateExtent(); }
        protected override void OnMouseWheel(MouseEventArgs e) {
            // 一次只滚一行（按行对齐），顶部/底部精确无残缺
            int total = (e.Delta > 0 ? -1 : 1) * 90;
            off = Math.Max(0, Math.Min(maxOff, off + total));
            off = SnapToRow(off);
            ApplyScroll();
        }
        /// <summary>
        /// Walks child tops (Padding.Top plus each height and vertical margin) and picks the one
        /// nearest v; maxOff is the starting candidate so the bottom stays reachable. Example: tops
        /// 2, 76, 150 and v=92 give 76 (distance 16). If nothing is within 45 px, v is kept,
        /// clamped to 0..maxOff.
        /// </summary>
        int SnapToRow(int v) {
            int best = maxOff, bestD = Math.Abs(maxOff - v);
            int y = Flow.Padding.Top;
            foreach (Control ch in Flow.Controls) {
                int d = Math.Abs(y - v);
                if (d < bestD) { bestD = d; best = y; }
                y += ch.Height + ch.Margin.Vertical;
            }
            if (bestD > 45) return Math.Max(0, Math.Min(maxOff, v));
            return Math.Max(0, Math.Min(maxOff, best));
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // No overflow means no thumb is drawn.
            if (maxOff <= 0) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The thumb shows the visible fraction, with a 36 px minimum and a 4 px inset at each
            // end. Example: client 400 and maxOff 400 give trackH 392 and th 196; off 200 gives ty
            // 4+0.5*196=102.
            int trackH = ClientSize.Height - 8;
            int th = Math.Max(36, (int)(ClientSize.Height / (double)(maxOff + ClientSize.Height) * trackH));
            int ty = 4 + (int)(off / (double)maxOff * (trackH - th));
            // The thumb is 5 px wide and sits inside the BarW strip.
            var r = new Rectangle(ClientSize.Width - BarW, ty, 5, th);
            using (var p = Ui.Round(r, 2))
            using (var br = new SolidBrush(drag ? Theme.Muted : Theme.Line))
                e.Graphics.FillPath(br, p);
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (maxOff <= 0) return;
            // A press anywhere within 10 px of the right edge starts a drag, not only a press on
            // the thumb.
            if (e.X >= ClientSize.Width - BarW - 4) { drag = true; dragY = e.Y; dragOff = off; Invalidate(); }
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!drag || maxOff <= 0) return;
            int trackH = ClientSize.Height - 8;
            // Same thumb formula as OnPaint, so the drag follows the painted track; track is at
            // least 1 to avoid dividing by zero.
            int th = Math.Max(36, (int)(ClientSize.Height / (double)(maxOff + ClientSize.Height) * trackH));
            int track = Math.Max(1, trackH - th);
            int dy = e.Y - dragY;
            // Example: track 196, maxOff 400 and a 49 px move shift the offset by 100.
            off = Math.Max(0, Math.Min(maxOff, dragOff + (int)(dy / (double)track * maxOff)));
            ApplyScroll();
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (drag) { drag = false; Invalidate(); } }
    }

    // 按顺序铺满父面板的竖向堆栈：height>0 固定；height<0 平分剩余高度
    // （不依赖 Dock 层叠顺序，避免日志区被卡片顶上去）
    internal class StackPanel : Panel {
        /// <summary>
        /// Setting children's Bounds can lay this panel out again; the flag stops that recursion.
        /// </summary>
        bool laying;
        /// <summary>
        /// Keeps AddRow order, which sets the vertical order regardless of the Controls z-order.
        /// </summary>
        List<Control> rows = new List<Control>();
        public StackPanel() { BackColor = Theme.Bg; }
        public void AddRow(Control c, int height) {
            c.Dock = DockStyle.None;   // 禁用 Dock，避免与手动定位冲突导致行被挤掉
            // The requested height is kept in Tag and cast back to int in OnLayout, so a row's Tag
            // must stay an int.
            c.Tag = height;
            rows.Add(c);
            Controls.Add(c);             // 用 Add 而非索引插入，确保控件加入集合
            PerformLayout();
        }
        protected override void OnLayout(LayoutEventArgs e) {
            if (laying) return;
            laying = true;
            try {
                int y = 0;
                int fixedSum = 0;
                int spare = 0;
                foreach (Control c in rows) {
                    // A null Tag counts as a fixed height of 0.
                    int h = (int)(c.Tag ?? 0);
                    if (h < 0) spare++; else fixedSum += h + c.Margin.Vertical;
                }
                // Example: height 600, one fixed row of 100 with no margin and two negative rows
                // give remain 500 and each 250; integer division drops the remainder, and each is
                // never below 0.
                int remain = Height - fixedSum;
                int each = spare > 0 ? Math.Max(0, remain / spare) : 0;
                foreach (Control c in rows) {
                    int h = (int)(c.Tag ?? 0);
                    int rh = h < 0 ? each : h;
                    // Each row spans the full width minus its horizontal margin, clamped at 0.
                    int w = Width - c.Margin.Horizontal;
                    if (w < 0) w = 0;
                    c.Bounds = new Rectangle(c.Margin.Left, y + c.Margin.Top, w, rh);
                    y += rh + c.Margin.Vertical;
                }
            } finally { laying = false; }
            base.OnLayout(e);
        }
        protected override void OnResize(EventArgs e) { base.OnResize(e); PerformLayout(); }
    }

    // 侧栏导航按钮
    internal class NavButton : Control {
        /// <summary>
        /// Only read by OnPaint; setting it does not repaint, so the caller must Invalidate.
        /// </summary>
        public bool Selected;
        bool hover;
        public NavButton(string text) {
            Text = text;
            Height = 42;
            Cursor = Cursors.Hand;
            Font = Theme.Body;
            // 自绘（OptimizedDoubleBuffer），去掉系统 WinForms 按钮的灰色焦点虚线框
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Side;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        // 运行时改 Text 要立刻重绘（否则文字留在旧位置）
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The highlight is inset 8 px at the sides and 3 px top and bottom.
            var rr = new Rectangle(8, 3, Width - 16, Height - 6);
            if (Selected) {
                using (var p = Ui.Round(rr, 8)) using (var b = new SolidBrush(Theme.CardHi)) g.FillPath(b, p);
                // A selected button also gets a 3 px accent bar on its left edge, 11 px in from
                // top and bottom.
                using (var bp = Ui.Round(new Rectangle(0, 11, 3, Height - 22), 2))
                using (var ba = new SolidBrush(Theme.Accent)) g.FillPath(ba, bp);
            } else if (hover) {
                using (var p = Ui.Round(rr, 8)) using (var b = new SolidBrush(Color.FromArgb(30, 34, 41))) g.FillPath(b, p);
            }
            var txt = Selected ? Theme.Text : Theme.Muted;
            using (var br = new SolidBrush(txt))
            using (var sf = new StringFormat { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap }) {
                // Text starts at x=22, on one line, vertically centred.
                g.DrawString(Text, Font, br, new RectangleF(22, 0, Width - 30, Height), sf);
            }
            base.OnPaint(e);
        }
    }

    // 胶囊开关
    internal class ToggleSwitch : Control {
        bool on;
        /// <summary>
        /// Raised on every click, and by SetOn only when fire is true and the value actually
        /// changes; SetSilent never raises it.
        /// </summary>
        public event EventHandler Changed;
        public bool IsOn { get { return on; } }
        public ToggleSwitch() {
            Size = new Size(46, 24);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
        }
        /// <summary>
        /// Sets the state and repaints without raising Changed; TweakRow uses it to show values it
        /// did not get from the user.
        /// </summary>
        public void SetSilent(bool v) { on = v; Invalidate(); }
        public void SetOn(bool v, bool fire) {
            // An unchanged value only repaints and raises nothing.
            if (on == v) { Invalidate(); return; }
            on = v; Invalidate();
            if (fire && Changed != null) Changed(this, EventArgs.Empty);
        }
        protected override void OnClick(EventArgs e) {
            on = !on; Invalidate();
            if (Changed != null) Changed(this, EventArgs.Empty);
            base.OnClick(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            int h = Height - 2;
            var rc = new Rectangle(1, 1, Width - 2, h);
            Color bg = on ? Theme.Accent : Color.FromArgb(52, 58, 70);
            using (var p = Ui.Round(rc, h / 2)) using (var b = new SolidBrush(bg)) g.FillPath(b, p);
            // Knob diameter is the height minus 8; at the default 46x24, h=22 and d=16, so the
            // knob sits at x=4 when off and x=26 when on.
            int d = h - 6;
            int x = on ? Width - d - 4 : 4;
            using (var b = new SolidBrush(on ? Color.White : Color.FromArgb(150, 158, 172))) g.FillEllipse(b, x, 4, d, d);
            base.OnPaint(e);
        }
    }

    // DarkTable + 自绘表头：固定行高（ImageList 26）、按比例分配列宽、绝不横向滚动。
    // 列宽基于 List.ClientSize 分配，再按同样的列宽重绘表头，使表头与内容位置一致。
    internal class DarkTable : Panel {
        /// <summary>
        /// Public so callers can read and select items; rows should be added through Add so
        /// striping stays in step.
        /// </summary>
        public ListView List = new ListView();
        Panel head = new Panel();
        string[] headers;
        int[] weights;
        ImageList il = new ImageList();
        /// <summary>
        /// Starts at 1, so it is never zero, and the weighted columns add up to slightly less than
        /// avail; the last column takes the rest.
        /// </summary>
        int sumW = 1;
        public DarkTable(string[] heads, int[] w) {
            headers = heads; weights = w;
            foreach (int x in w) sumW += x;
            BackColor = Theme.Line;
            Padding = new Padding(1);
            List.View = View.Details;
            List.HeaderStyle = ColumnHeaderStyle.None;
            List.FullRowSelect = true;
            List.MultiSelect = false;
            List.BorderStyle = BorderStyle.None;
            List.BackColor = Theme.Card;
            List.ForeColor = Theme.Text;
            List.Font = Theme.Body;
            List.Dock = DockStyle.Fill;
            List.HideSelection = false;
            // A 1x26 small image makes every row 26 px high.
            il.ImageSize = new Size(1, 26);
            il.ColorDepth = ColorDepth.Depth32Bit;
            List.SmallImageList = il;
            // No list scrollbars; the list header is hidden and replaced by the painted head
            // panel.
            List.Scrollable = false;
            for (int i = 0; i < heads.Length; i++) List.Columns.Add(heads[i], 100);
            head.Height = 30;
            head.Dock = DockStyle.Top;
            head.BackColor = Theme.Card;
            head.Paint += HeadPaint;
            // The Fill list is added before the Top header, so the header takes its strip and the
            // list fills what is left.
            Controls.Add(List);
            Controls.Add(head);
            List.Resize += (s, e) => ApplyWidths();
            List.SizeChanged += (s, e) => ApplyWidths();
            List.VisibleChanged += (s, e) => { if (List.Visible) ApplyWidths(); };
            // Widths are applied again once a handle exists, because ClientSize can be 0 before
            // that and ApplyWidths then returns early.
            List.HandleCreated += (s, e) => { Ui.DarkScroll(List.Handle); ApplyWidths(); };
            ApplyWidths();
        }
        // 按比例分配列宽，使所有列铺满 List 内部宽度；然后重绘表头
        void ApplyWidths() {
            // Example: lw 603 gives avail 600; weights 2,3,5 (sumW 11) give 109 and 163, and the
            // last column gets 600-109-163=328.
            int lw = List.ClientSize.Width;
            if (lw <= 0) return;
            int avail = lw - 3; // 3px 余量
            int remain = avail;
            for (int i = 0; i < weights.Length; i++) {
                int w = i == weights.Length - 1 ? remain : (int)(avail * (double)weights[i] / sumW);
                // The 40 px minimum can push the sum past avail; the last column then starts from
                // a smaller or negative remain and is raised back to 40.
                if (w < 40) w = 40;
                List.Columns[i].Width = w;
                remain -= w;
            }
            // 若仍溢出，微调最后一列
            int tot = 0;
            foreach (ColumnHeader ch in List.Columns) tot += ch.Width;
            // If the columns still reach the client width, the last one shrinks by the overflow
            // plus 2, but not below 40.
            if (tot >= lw && List.Columns.Count > 0) {
                int last = List.Columns.Count - 1;
                List.Columns[last].Width = Math.Max(40, List.Columns[last].Width - (tot - lw) - 2);
            }
            head.Invalidate();
        }
        void HeadPaint(object sender, PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Theme.Card);
            using (var p = new Pen(Theme.Line)) g.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1);
            // Header text starts 4 px in and is inset 4 more in each column, advancing by the
            // list's own column widths so labels line up with cells.
            int x = 4;
            for (int i = 0; i < headers.Length && i < List.Columns.Count; i++) {
                int w = List.Columns[i].Width;
                using (var brush = new SolidBrush(Theme.Muted))
                using (var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) {
                    g.DrawString(headers[i], Theme.Small, brush, new RectangleF(x + 4, 0, w - 8, head.Height), sf);
                }
                x += w;
            }
        }
        public ListViewItem Add(string[] cells) {
            var it = new ListViewItem(cells);
            // Striping uses the count before adding, so the second, fourth and later even-numbered
            // rows are tinted; removing items does not restripe.
            if (List.Items.Count % 2 == 1) it.BackColor = Color.FromArgb(31, 35, 43);
            List.Items.Add(it);
            return it;
        }
    }

    // 优化项条目
    internal class TweakRow : Card {
        public Tweak T;
        public ToggleSwitch Sw;
        Label name, desc, tag;
        /// <summary>
        /// Original tag text and colour, restored when a row leaves the pending state.
        /// </summary>
        string baseTag;
        Color baseTagColor;
        // 未应用的待定更改
        public bool Pending;
        public bool PendingValue;
        /// <summary>
        /// Forwards Sw.Changed with this row as sender, so it fires on clicks but not on SetSilent.
        /// </summary>
        public event EventHandler Changed { add { changed += value; } remove { changed -= value; } }
        EventHandler changed;
        public TweakRow(Tweak t) {
            T = t; Height = 66; Fill = Theme.Card; Radius = 9;
            Margin = new Padding(0, 0, 0, 8);
            name = new Label { Text = t.Name, Font = Theme.H2, ForeColor = Theme.Text, BackColor = Theme.Card, AutoSize = true, Location = new Point(18, 12) };
            desc = new Label { Text = t.Desc, Font = Theme.Small, ForeColor = Theme.Muted, BackColor = Theme.Card, AutoSize = false, Height = 18, Location = new Point(18, 38), AutoEllipsis = true };
            // These placeholder locations are replaced by LayoutRow from the row's width.
            Sw = new ToggleSwitch { Location = new Point(0, 20), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Theme.Card };
            tag = new Label { Text = t.Recommended ? "推荐" : "", Font = Theme.Small, ForeColor = Theme.Green, BackColor = Theme.Card, AutoSize = true, Location = new Point(0, 14), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            baseTag = tag.Text;
            baseTagColor = Theme.Green;
            Controls.Add(name); Controls.Add(desc); Controls.Add(Sw); Controls.Add(tag);
            Resize += (s, e) => LayoutRow();
            LayoutRow();
            Sw.Changed += (s, e) => { if (changed != null) changed(this, EventArgs.Empty); };
        }
        void LayoutRow() {
            // Right-aligned: the switch sits 66 px from the right and the tag 10 px left of it; at
            // width 500, desc is 500-18-66-70=346 wide.
            Sw.Location = new Point(Width - 66, 21);
            tag.Location = new Point(Width - 66 - tag.Width - 10, 13);
            desc.Width = Width - 18 - 66 - 70;
        }
        public void Sync() {
            if (Pending) { ShowPending(true); return; }
            // An exception from T.Get leaves the switch off.
            bool v = false; try { v = T.Get(); } catch { }
            // Set silently so reloading the state does not raise Changed.
            Sw.SetSilent(v);
            ShowPending(false);
        }
        public void SetPending(bool v) {
            // The switch shows the pending value at once and no Changed event is raised.
            Pending = true; PendingValue = v;
            Sw.SetSilent(v);
            ShowPending(true);
        }
        /// <summary>
        /// Only drops the flag and restores the tag; call Sync afterwards to show the live value on
        /// the switch.
        /// </summary>
        public void ClearPending() {
            Pending = false;
            ShowPending(false);
        }
        void ShowPending(bool on) {
            if (on) {
                tag.Text = "待应用"; tag.ForeColor = Theme.Orange;
            } else {
                tag.Text = baseTag; tag.ForeColor = baseTagColor;
            }
            // Repositioned because the AutoSize tag's width changes with its text.
            tag.Location = new Point(Width - 66 - tag.Width - 10, 13);
        }
    }
}
