/*
 * Draws a label sheet scaled from millimetres to pixels, with its text or barcode blocks, a band
 * line below the paper and millimetre rulers, and lets the user drag blocks into place. Load
 * replaces the paper size and block list and keeps the selection when the previous key is still
 * present. TouchSelection raises SelectedChanged only when the selected key actually changes. A
 * drag runs from OnMouseDown, which picks the topmost hit and records the grab offset in mm,
 * through OnMouseMove, which clamps the block inside the paper and rounds it to 0.1 mm, to
 * OnMouseUp, which raises Dragged. The list holds the caller's Block references, so drags and
 * SetSelectedSize change those objects directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace GarnoVik.App
{
    /// <summary>杯贴版位预览：纸张默认 40×30 mm，下方画出色带线；拖动方块调位置。</summary>
    internal sealed class CupDesignerPanel : LabelPreviewPanel
    {
        /// <summary>
        /// Raised once per drag, on mouse-up, with the block key and its final X and Y in mm.
        /// </summary>
        public event Action<string, double, double> Dragged;

        public event Action<string> SelectedChanged;

        /// <summary>
        /// Position and size are in mm from the paper's top-left corner. When SizeMm is 0, the text
        /// size is derived from H.
        /// </summary>
        internal sealed class Block
        {
            public string Key;
            public double X;
            public double Y;
            public double W;
            public double H;
            public string Text;
            public bool Barcode;
            public int SizeMm;
            public bool Custom;
        }

        int _wMm = 40;
        int _hMm = 30;
        int _gapMm = 2;
        readonly List<Block> _blocks = new List<Block>();
        /// <summary>
        /// Index into _blocks, or -1 when nothing is selected.
        /// </summary>
        int _sel = -1;
        bool _dragging;
        /// <summary>
        /// Offset in mm between the cursor and the block's corner at mouse-down, so the block does
        /// not jump to the cursor during a drag.
        /// </summary>
        double _grabX;
        double _grabY;
        /// <summary>
        /// Last key reported through SelectedChanged, compared against in TouchSelection.
        /// </summary>
        string _selKey = "";

        public CupDesignerPanel() { BackColor = UiKit.SurfaceAlt; }

        /// <summary>
        /// Non-positive width or height falls back to 40×30 mm, a negative gap becomes 0, and null
        /// entries are dropped. Selection goes to the block with the previous key, otherwise to the
        /// first block, otherwise to none.
        /// </summary>
        public void Load(int wMm, int hMm, int gapMm, List<Block> blocks)
        {
            // Read before _blocks is cleared, because SelectedKey depends on the old list.
            string prevKey = SelectedKey;
            _wMm = wMm <= 0 ? 40 : wMm;
            _hMm = hMm <= 0 ? 30 : hMm;
            _gapMm = gapMm < 0 ? 0 : gapMm;
            _blocks.Clear();
            if (blocks != null) foreach (Block b in blocks) if (b != null) _blocks.Add(b);
            _sel = _blocks.Count > 0 ? 0 : -1;
            if (prevKey.Length > 0)
            {
                for (int i = 0; i < _blocks.Count; i++)
                    if (prevKey.Equals(_blocks[i].Key, StringComparison.Ordinal)) { _sel = i; break; }
            }
            TouchSelection();
            Invalidate();
        }

        void TouchSelection()
        {
            string k = SelectedKey;
            if (k == _selKey) return;
            _selKey = k;
            Action<string> h = SelectedChanged;
            if (h != null) h(k);
        }

        /// <summary>
        /// Returns X and Y rounded to 0.1 mm, or null for a null or unknown key.
        /// </summary>
        public double[] PosOf(string key)
        {
            foreach (Block b in _blocks)
            {
                if (key != null && key.Equals(b.Key, StringComparison.Ordinal))
                    return new double[] { Math.Round(b.X, 1), Math.Round(b.Y, 1) };
            }
            return null;
        }

        public string SelectedKey
        {
            get
            {
                // An out-of-range index or a null Key both read as an empty string.
                return _sel >= 0 && _sel < _blocks.Count ? (_blocks[_sel].Key ?? "") : "";
            }
        }

        /// <summary>
        /// Returns false and leaves the selection unchanged when the key is null or unknown.
        /// </summary>
        public bool SelectKey(string key)
        {
            for (int i = 0; i < _blocks.Count; i++)
            {
                if (key != null && key.Equals(_blocks[i].Key, StringComparison.Ordinal))
                {
                    _sel = i;
                    TouchSelection();
                    Invalidate();
                    return true;
                }
            }
            return false;
        }

        public int SelectedSizeMm
        {
            get
            {
                return _sel >= 0 && _sel < _blocks.Count ? _blocks[_sel].SizeMm : 0;
            }
        }

        public bool SetSelectedSize(int sizeMm)
        {
            if (_sel < 0 || _sel >= _blocks.Count) return false;
            Block b = _blocks[_sel];
            // H follows the size, so the selection box and the drag clamp match the new text
            // height. No range check is applied.
            b.SizeMm = sizeMm;
            b.H = sizeMm;
            Invalidate();
            return true;
        }

        /// <summary>
        /// The scale fits the paper width and its height plus at least 1 mm for the band. For
        /// example, a 300×200 px panel where Dpi(14) is 14 gives 272/40 = 6.8 and 158/31 ≈ 5.10, so
        /// about 5.10 px per mm.
        /// </summary>
        float PxPerMm
        {
            get
            {
                int pad = UiKit.Dpi(14);
                float aw = Width - pad * 2;
                float ah = Height - pad * 3;
                if (aw < 8) aw = 8;
                if (ah < 8) ah = 8;
                return Math.Min(aw / _wMm, ah / (_hMm + Math.Max(2, _gapMm) / 2F));
            }
        }

        /// <summary>
        /// Centres the paper in the panel but keeps it at least Dpi(6) from the top and left edges.
        /// </summary>
        RectangleF PaperRect()
        {
            float s = PxPerMm;
            float wPx = _wMm * s;
            float hPx = _hMm * s;
            float x = (Width - wPx) / 2F;
            float y = (Height - hPx) / 2F;
            if (x < UiKit.Dpi(6)) x = UiKit.Dpi(6);
            if (y < UiKit.Dpi(6)) y = UiKit.Dpi(6);
            return new RectangleF(x, y, wPx, hPx);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            RectangleF paper = PaperRect();
            float s = PxPerMm;
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(28, 0, 0, 0)))
                g.FillRectangle(shadow, paper.X + UiKit.Dpi(2), paper.Y + UiKit.Dpi(2), paper.Width, paper.Height);
            using (SolidBrush white = new SolidBrush(Color.White)) g.FillRectangle(white, paper);
            using (Pen edge = new Pen(Color.FromArgb(200, 205, 212))) g.DrawRectangle(edge, paper.X, paper.Y, paper.Width, paper.Height);
            using (Pen band = new Pen(Color.FromArgb(170, 176, 184)))
            {
                // The band sits half the gap below the paper, and never closer than Dpi(3).
                float bandY = paper.Bottom + Math.Max(UiKit.Dpi(3), _gapMm * s / 2F);
                g.DrawLine(band, paper.X, bandY, paper.Right, bandY);
            }
            using (SolidBrush ink = new SolidBrush(Color.FromArgb(30, 33, 38)))
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(120, 126, 134)))
            {
                for (int i = 0; i < _blocks.Count; i++)
                {
                    Block b = _blocks[i];
                    float x = paper.X + (float)b.X * s;
                    float y = paper.Y + (float)b.Y * s;
                    // A minimum size keeps zero-size blocks visible and clickable. HitTest repeats
                    // the same sizing.
                    float w = Math.Max(UiKit.Dpi(6), (float)b.W * s);
                    float h = Math.Max(UiKit.Dpi(6), (float)b.H * s);
                    if (b.Barcode) DrawBarcode(g, x, y, w, h, b.Text, dim);
                    else
                    {
                        // For example, SizeMm 4 at 5 px per mm gives a 20 px font. With SizeMm 0
                        // the font is 80% of the box height, and never below 6 px.
                        float font = b.SizeMm > 0 ? Math.Max(6, b.SizeMm * s) : Math.Max(6, h * 0.8F);
                        using (Font f = new Font("微软雅黑", font, FontStyle.Bold, GraphicsUnit.Pixel))
                            g.DrawString(b.Text ?? "", f, ink, x, y);
                    }
                    if (i == _sel)
                    {
                        using (Pen sel = new Pen(Color.FromArgb(220, 64, 92, 200)) { DashStyle = DashStyle.Dash })
                            g.DrawRectangle(sel, x - 1, y - 1, w + 2, h + 2);
                    }
                }
                if (_blocks.Count == 0) PaintEmptyNote(g, paper, dim);
            }
            PaintRuler(g, paper, s);
        }

        /// <summary>
        /// Draws a tick for each mm along the top and left edges, longer ticks every 5 mm, and
        /// numbers every 10 mm, skipping 0.
        /// </summary>
        void PaintRuler(Graphics g, RectangleF paper, float s)
        {
            if (s <= 0) return;
            using (Pen rt = new Pen(Color.FromArgb(105, 111, 120)))
            using (SolidBrush txt = new SolidBrush(Color.FromArgb(105, 111, 120)))
            using (Font f = new Font("微软雅黑", 7.5F, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                short tick = 3;
                short tickBig = 6;
                for (int mm = 0; mm <= _wMm; mm++)
                {
                    float x = paper.X + mm * s;
                    int len = mm % 5 == 0 ? tickBig : tick;
                    g.DrawLine(rt, x, paper.Top - len, x, paper.Top);
                    if (mm % 10 == 0 && mm > 0) g.DrawString(mm.ToString(), f, txt, x - UiKit.Dpi(4), paper.Top - len - UiKit.Dpi(10));
                }
                for (int mm = 0; mm <= _hMm; mm++)
                {
                    float y = paper.Y + mm * s;
                    int len = mm % 5 == 0 ? tickBig : tick;
                    g.DrawLine(rt, paper.Left - len, y, paper.Left, y);
                    if (mm % 10 == 0 && mm > 0) g.DrawString(mm.ToString(), f, txt, paper.Left - len - UiKit.Dpi(16), y - UiKit.Dpi(4));
                }
            }
        }

        /// <summary>
        /// Shrinks the note until it fits inside the paper, minus a margin. It starts at 9% of the
        /// paper height, at least 8 px, and cuts 15% per try (at least 1 px). After 8 tries it
        /// settles on 8 px; for example, a 90 px paper starts at 8.1 px.
        /// </summary>
        void PaintEmptyNote(Graphics g, RectangleF paper, Brush ink)
        {
            RectangleF r = new RectangleF(paper.X + UiKit.Dpi(6), paper.Y + UiKit.Dpi(6), Math.Max(24, paper.Width - UiKit.Dpi(12)), Math.Max(24, paper.Height - UiKit.Dpi(12)));
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                float fsz = Math.Max(8f, paper.Height * 0.09f);
                Font f = null;
                for (int guard = 0; guard < 8 && f == null; guard++)
                {
                    Font trial = new Font("微软雅黑", fsz, FontStyle.Regular, GraphicsUnit.Pixel);
                    SizeF need = g.MeasureString(EmptyNote, trial, (int)r.Width);
                    // The fitting trial font is kept and later disposed by the using at the draw.
                    // Rejected trials are disposed at once.
                    if (need.Height <= r.Height && need.Width <= r.Width) f = trial;
                    else
                    {
                        trial.Dispose();
                        fsz = Math.Max(8f, fsz - Math.Max(1f, fsz * 0.15f));
                    }
                }
                if (f == null) f = new Font("微软雅黑", 8f, FontStyle.Regular, GraphicsUnit.Pixel);
                using (f) g.DrawString(EmptyNote, f, ink, r, sf);
            }
        }

        internal void PaintEmptyNoteForTest(Graphics g)
        {
            using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 126, 134)))
                PaintEmptyNote(g, PaperRect(), b);
        }

        internal Rectangle PaperRectForTest()
        {
            RectangleF r = PaperRect();
            // Position is truncated and size is rounded to whole pixels.
            return new Rectangle((int)r.X, (int)r.Y, (int)Math.Round(r.Width), (int)Math.Round(r.Height));
        }

        public int PaperW { get { return _wMm; } }
        public int PaperH { get { return _hMm; } }

        /// <summary>
        /// Shows the paper size and, when a block is selected, its name, X and Y to one decimal and
        /// any font size.
        /// </summary>
        public string MmNote
        {
            get
            {
                string s = "纸 " + _wMm + "×" + _hMm + " mm";
                if (_sel >= 0 && _sel < _blocks.Count)
                {
                    Block b = _blocks[_sel];
                    s += "｜" + (b.Barcode ? "条码" : BlockName(b.Key)) + " X " + Mm(b.X) + " Y " + Mm(b.Y) + " mm";
                    if (b.SizeMm > 0) s += " 字号 " + b.SizeMm + "mm";
                }
                return s;
            }
        }

        /// <summary>
        /// Both item and name map to the same label, keys starting with text are custom text, and
        /// any other key is shown as it is.
        /// </summary>
        static string BlockName(string key)
        {
            if (key == "pickup") return "取餐号";
            if (key == "item") return "品名";
            if (key == "name") return "品名";
            if (key == "remark") return "备注";
            if (key == "price") return "价格";
            if (key == "time") return "时间";
            if (key == "barcode") return "条码";
            if (key != null && key.StartsWith("text", StringComparison.Ordinal)) return "自定义文字";
            return key ?? "";
        }

        internal void PaintForTest(Graphics g)
        {
            OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, Width, Height)));
        }

        internal string MmNoteForTest()
        {
            return MmNote ?? "";
        }

        /// <summary>
        /// The bars are a fixed alternating pattern of equal stripes that does not depend on data.
        /// The data is drawn only as a caption below, and the guard caps the stripes at 300.
        /// </summary>
        void DrawBarcode(Graphics g, float x, float y, float w, float h, string data, Brush dim)
        {
            using (SolidBrush ink = new SolidBrush(Color.FromArgb(30, 33, 38)))
            {
                bool dark = true;
                float px = x;
                int guard = 0;
                float gap = Math.Max(1, UiKit.Dpi(1) * 1.5f);
                while (px < x + w && guard++ < 300)
                {
                    if (dark) g.FillRectangle(ink, px, y, gap, h);
                    px += gap;
                    dark = !dark;
                }
            }
            using (Font f = new Font("宋体", Math.Max(5, h * 0.3f), FontStyle.Regular, GraphicsUnit.Pixel))
                g.DrawString(data ?? "", f, dim, x, y + h + 1);
        }

        /// <summary>
        /// Scans from the last block backwards so the block drawn on top wins. A 2 px margin around
        /// each box also counts as a hit.
        /// </summary>
        int HitTest(Point pt)
        {
            RectangleF paper = PaperRect();
            float s = PxPerMm;
            for (int i = _blocks.Count - 1; i >= 0; i--)
            {
                Block b = _blocks[i];
                float x = paper.X + (float)b.X * s;
                float y = paper.Y + (float)b.Y * s;
                float w = Math.Max(UiKit.Dpi(6), (float)b.W * s);
                float h = Math.Max(UiKit.Dpi(6), (float)b.H * s);
                if (pt.X >= x - 2 && pt.X <= x + w + 2 && pt.Y >= y - 2 && pt.Y <= y + h + 2) return i;
            }
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int i = HitTest(e.Location);
            if (i < 0) return;
            // Any hit starts a drag, so even a plain click later raises Dragged on mouse-up.
            _sel = i;
            TouchSelection();
            _dragging = true;
            RectangleF paper = PaperRect();
            float s = PxPerMm;
            _grabX = (e.X - (paper.X + (float)_blocks[i].X * s)) / s;
            _grabY = (e.Y - (paper.Y + (float)_blocks[i].Y * s)) / s;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging || _sel < 0) return;
            RectangleF paper = PaperRect();
            float s = PxPerMm;
            Block b = _blocks[_sel];
            double nx = (e.X - paper.X) / s - _grabX;
            double ny = (e.Y - paper.Y) / s - _grabY;
            if (nx < 0) nx = 0;
            if (ny < 0) ny = 0;
            // Keeps the whole block on the paper. A block wider or taller than the paper is pinned
            // to 0 on that axis.
            double mx = Math.Max(0, _wMm - b.W);
            double my = Math.Max(0, _hMm - b.H);
            if (nx > mx) nx = mx;
            if (ny > my) ny = my;
            // Rounded to 0.1 mm, the same precision that PosOf and MmNote report.
            b.X = Math.Round(nx, 1);
            b.Y = Math.Round(ny, 1);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragging && _sel >= 0)
            {
                Action<string, double, double> h = Dragged;
                if (h != null) h(_blocks[_sel].Key, _blocks[_sel].X, _blocks[_sel].Y);
            }
            // Cleared on every mouse-up, including releases that never started a drag.
            _dragging = false;
        }

        protected override void OnPaintBackground(PaintEventArgs e) { base.OnPaintBackground(e); }

        public string EmptyNote
        {
            get
            {
                return "上面「打印项」一个内容项都没勾，这张标签就没有东西可印。\n勾上要印的项（取餐号 / 品名 / 备注 / 价格 / 时间 / 条码），预览这里马上跟着变。";
            }
        }

        /// <summary>
        /// Always uses one decimal and a dot separator, whatever the culture; for example, 12
        /// becomes 12.0.
        /// </summary>
        public static string Mm(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
    }
}
