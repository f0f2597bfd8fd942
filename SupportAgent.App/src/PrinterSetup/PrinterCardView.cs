using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using AC = SupportAgent.Core.AgentPrinterSetup;

namespace SupportAgent.App.PrinterSetup
{
    /// <summary>One card: icon tile, two lines, a pill and an optional button.
    /// While the card is busy, the pill breathes.</summary>
    internal sealed class PrinterCardView : AnimatedControl
    {
        private readonly AC.AgentCard _card;
        private readonly RoundButton _action;
        private readonly PaperGuideArt _guide;
        private readonly Action _onOpen;
        private bool _hover;
        private bool _interactive = true;
        private int _paintedStep = -1;   // the guide's step at PAINT — set only there, so a higher step's first
                                         // frame publishes it and wakes the tick (animating or not)

        public PrinterCardView(AC.AgentCard card, Action onAction, Action onOpen)
        {
            _card = card;
            // Without an Open target there is no row to open, so the handler is dropped and the
            // hover, chevron and click paths all key off _onOpen alone.
            _onOpen = card.Open != null ? onOpen : null;
            if (_onOpen != null) Cursor = Cursors.Hand;
            BackColor = Color.Transparent;

            // The button exists only when text, a card action and a callback are all present;
            // every later use checks _action for null.
            if (!string.IsNullOrEmpty(card.ActionText) && card.Action != null && onAction != null)
            {
                _action = UiTheme.NewGhost(card.ActionText);
                _action.Font = PrinterUi.Button;
                _action.Surface = Color.White;
                _action.Ellipsis = true;
                // The click is checked again here because Interactive can turn false while a click
                // is already queued.
                _action.Click += (_, __) => { if (_interactive && _action.Enabled) onAction(); };
                Controls.Add(_action);
            }

            if (card.Guide != SupportAgent.Core.PaperLoadKind.None)
            {
                _guide = new PaperGuideArt(card.Guide) { BackColor = Color.White };
                Controls.Add(_guide);
            }
        }

        public AC.AgentCard Card { get { return _card; } }
        public PaperGuideArt Guide { get { return _guide; } }   // where the guide is — the menu opens beside it

        /// <summary>While another answer is on screen the card takes no clicks: its button is disabled
        /// and the row does not open.</summary>
        public bool Interactive
        {
            get { return _interactive; }
            set
            {
                _interactive = value;
                if (_action != null) _action.Enabled = value;
                Cursor = (_onOpen != null && value) ? Cursors.Hand : Cursors.Default;
                // A card made inert while under the pointer would otherwise keep its
                // brand-coloured edge until the mouse left.
                if (!value) _hover = false;
                Invalidate();
            }
        }

        /// <summary>The busy pill breathes (an ellipsis stepping 0→3), and a guide step not yet painted
        /// asks for one more frame.</summary>
        public override bool Moving
        {
            // A busy card keeps the timer running; otherwise one extra frame is asked for only
            // until OnPaint records the guide's current step.
            get { return _card.Tone == AC.AgentCardTone.Busy || (_guide != null && _guide.Step != _paintedStep); }
        }

        private int RowHeight { get { return (int)Px(72); } }          // the card's face; the guide lives below it
        private int GuideHeight { get { return _guide != null ? (int)Px(196) : 0; } }
        private float ChevronRoom { get { return _onOpen != null ? Px(26) : 0; } }  // a row that opens says so

        /// <summary>The height the page gives this card (face + guide area) — paired with PaperGuideArt's own.</summary>
        public int PreferredHeight { get { return RowHeight + GuideHeight + (int)Px(10); } }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_onOpen == null || !_interactive || e.Button != MouseButtons.Left) return;
            // Clicks below the face land on the guide's words, so only the top RowHeight pixels
            // open the row.
            if (e.Y > RowHeight) return;                                // the guide area below the face is no target
            _onOpen();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = _onOpen != null && _interactive; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            float pad = Px(14);
            if (_action != null)
            {
                var fitted = TextRenderer.MeasureText(_action.Text, _action.Font).Width + (int)Px(32);
                // The button width follows its text but is clamped between 130 and 220 scaled px;
                // a 300px measure still takes 220, leaving room for the title column.
                var width = Math.Max((int)Px(130), Math.Min((int)Px(220), fitted));   // keep clear of the text column
                var height = (int)Px(38);
                // The button ends the chevron's width before the trailing pad, so the two never
                // overlap.
                _action.Bounds = new Rectangle(Width - (int)pad - (int)ChevronRoom - width,
                    (RowHeight - height) / 2, width, height);
            }
            if (_guide != null) _guide.Bounds = new Rectangle((int)pad, RowHeight,      // the art's top edge line falls on
                (int)Px(240), GuideHeight - (int)Px(8));                               // the face's divider
        }

        private static (Color soft, Color ink) Colors(AC.AgentCardTone tone)
        {
            switch (tone)
            {
                case AC.AgentCardTone.Ok: return (UiTheme.OkSoft, UiTheme.Ok);
                case AC.AgentCardTone.Busy:
                case AC.AgentCardTone.Accent: return (UiTheme.BrandSoft, UiTheme.Brand);
                case AC.AgentCardTone.Warn: return (UiTheme.WarnSoft, UiTheme.Warn);
                case AC.AgentCardTone.Error: return (UiTheme.ErrorSoft, UiTheme.Error);
                default: return (UiTheme.Canvas, UiTheme.Muted);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Prepare(e.Graphics);
            var tone = _card.Tone;

            // The face: a white paper card, edged in the tone's line — or in the brand colour under the pointer.
            var faceRect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - Px(10) - 1);
            // Hover wins over tone: an error card under the pointer is edged in brand colour, not
            // the error line.
            var edge = _hover ? UiTheme.Brand : tone == AC.AgentCardTone.Error ? UiTheme.ErrorLine
                : tone == AC.AgentCardTone.Warn ? UiTheme.WarnLine : UiTheme.Line;
            using (GraphicsPath card = UiTheme.RoundRect(faceRect, Px(10)))
            using (var fill = new SolidBrush(Color.White))
            using (var line = new Pen(edge, Math.Max(1f, Px(_hover ? 1.5f : 1f))))
            { g.FillPath(fill, card); g.DrawPath(line, card); }

            var colors = Colors(tone);
            float pad = Px(14), tile = Px(40);
            var tileRect = new RectangleF(pad, (RowHeight - tile) / 2, tile, tile);
            using (GraphicsPath path = UiTheme.RoundRect(tileRect, Px(9)))
            using (var fill = new SolidBrush(colors.soft))
                g.FillPath(fill, path);

            DrawKind(g, tileRect, colors.ink);

            // Title + subtitle: the whole space between the tile and the pill.
            float x = tileRect.Right + Px(12);
            string pillText = _card.Chip ?? string.Empty;
            SizeF pillSize = g.MeasureString(pillText, PrinterUi.Chip);
            // The pill's right edge sits 10px left of the button when there is one, else before
            // the chevron room.
            float right = _action != null ? _action.Left - Px(10) : (Width - pad - ChevronRoom);

            // The open affordance: a chevron at the row's trailing edge.
            if (_onOpen != null)
            {
                using (var stroke = new Pen(_hover ? UiTheme.Brand : UiTheme.Idle, Math.Max(1.5f, Px(2))) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    float cx = Width - pad - Px(8), cy = RowHeight / 2f;
                    g.DrawLines(stroke, new[] { new PointF(cx - Px(4), cy - Px(7)), new PointF(cx + Px(3), cy), new PointF(cx - Px(4), cy + Px(7)) });
                }
            }

            RectangleF pillRect = RectangleF.Empty;
            if (pillText.Length > 0)
            {
                float width = pillSize.Width + Px(18), height = pillSize.Height + Px(6);
                // The pill is right-aligned to that edge and vertically centred in the face, with
                // 9px text inset each side (18 in total).
                pillRect = new RectangleF(right - width, (RowHeight - height) / 2, width, height);
                using (GraphicsPath path = UiTheme.RoundRect(pillRect, height / 2))
                using (var soft = new SolidBrush(colors.soft))
                using (var ink = new SolidBrush(colors.ink))
                {
                    g.FillPath(soft, path);
                    string label = pillText;
                    if (tone == AC.AgentCardTone.Busy)
                    {
                        // Phase times 2.5, truncated and taken mod 4, gives 0 to 3 dots; at Phase
                        // 1.2 that is 3 dots, at 1.6 it wraps to 0.
                        int dots = (int)(Phase * 2.5) % 4;                    // a breath, not a spinner
                        // Any trailing ellipsis or dots in the chip text are stripped first, so
                        // the animated dots replace them rather than add to them.
                        label = pillText.TrimEnd('…', '.') + new string('.', dots);
                    }
                    g.DrawString(label, PrinterUi.Chip, ink, pillRect.X + Px(9), pillRect.Y + Px(3));
                }
            }

            float textRight = pillText.Length > 0 ? pillRect.X - Px(10) : right - Px(10);
            // Never narrower than 40px, so a wide pill and button still leave DrawString a
            // non-empty box.
            float textWidth = Math.Max(Px(40), textRight - x);
            using (var titleBrush = new SolidBrush(UiTheme.Ink))
            using (var subtitleBrush = new SolidBrush(UiTheme.Muted))
            using (var trim = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                g.DrawString(_card.Title ?? string.Empty, PrinterUi.CardTitle, titleBrush, new RectangleF(x, RowHeight / 2f - Px(22), textWidth, Px(24)), trim);
                g.DrawString(_card.Subtitle ?? string.Empty, PrinterUi.CardText, subtitleBrush, new RectangleF(x, RowHeight / 2f + Px(2), textWidth, Px(22)), trim);
            }

            if (_guide != null) PaintGuideWords(g, pad);
        }

        private void PaintGuideWords(Graphics g, float pad)
        {
            // This is the only place _paintedStep is set, so Moving stays true until a frame has
            // really shown the new step.
            _paintedStep = _guide.Step;        // publish the step PAINTED — the hook that wakes the timer to the next one
            using (var divider = new Pen(UiTheme.Line, Math.Max(1f, Px(1))))
                g.DrawLine(divider, pad, RowHeight - Px(2), Width - pad, RowHeight - Px(2));

            float x = _guide.Right + Px(12);   // beside the art
            float boxW = Math.Max(Px(40), Width - x - pad);
            float y = RowHeight + Px(8);
            float bottom = RowHeight + GuideHeight - Px(12);

            var (here, after) = PaperGuideWords.Of(_guide.Kind, _guide.PhaseName);
            using (var focus = new SolidBrush(UiTheme.Warn))
            using (var doing = new SolidBrush(UiTheme.Brand))
            using (var ink = new SolidBrush(UiTheme.Ink))
            using (var muted = new SolidBrush(UiTheme.Muted))
            using (var trim = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            using (var wrap = new StringFormat { Trimming = StringTrimming.EllipsisWord })
            {
                string guideTitle = string.IsNullOrWhiteSpace(_card.GuideTitle) ? PaperGuideWords.Title : _card.GuideTitle;
                g.DrawString(guideTitle, PrinterUi.GuideTitle, focus, new RectangleF(x, y, boxW, Px(24)), trim);
                y += Px(26);

                if (!string.IsNullOrWhiteSpace(_card.GuideText))      // one plain sentence naming the step — not a spinner
                {
                    // The guide sentence is capped at 44px high; longer text is cut at a word with
                    // an ellipsis.
                    var wordSize = new SizeF(boxW, Px(44));           // at most ~2 lines; whatever fits, fits
                    var measured = g.MeasureString(_card.GuideText, PrinterUi.CardText, wordSize, wrap);
                    g.DrawString(_card.GuideText, PrinterUi.CardText, ink, new RectangleF(x, y, boxW, Math.Min(wordSize.Height, measured.Height + Px(2))), wrap);
                    y += Math.Min(wordSize.Height, measured.Height) + Px(8);
                }

                // Steps are zero-based on the art but shown one-based to the customer.
                g.DrawString(PaperGuideWords.Step(_guide.Step + 1, _guide.Steps, here), PrinterUi.GuideStep, doing, new RectangleF(x, y, boxW, Px(22)), trim);
                y += Px(24);
                // The trailing hint is drawn only when at least 12px of the guide area remain
                // below the step line.
                if (bottom > y + Px(12))
                    g.DrawString(after, PrinterUi.CardText, muted, new RectangleF(x, y, boxW, bottom - y), wrap);
            }
        }

        /// <summary>A cable, an installer package, or a printer with its paper. The host sends only the kind.</summary>
        private void DrawKind(Graphics g, RectangleF r, Color ink)
        {
            // Every shape below is in units of a 40-unit tile, so a 60px tile gives s = 1.5 and
            // X(8) lands 12px in.
            float s = r.Width / 40f;                                   // all coordinates are on a 40px grid
            float X(float v) { return r.X + v * s; }
            float Y(float v) { return r.Y + v * s; }
            using (var pen = new Pen(ink, Math.Max(1.2f, 1.8f * s)) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var solid = new SolidBrush(ink))
            {
                switch (_card.Kind)
                {
                    case AC.AgentCardKind.Cable:                        // the connector is the whole answer
                        g.DrawBezier(pen, X(8), Y(28), X(16), Y(28), X(16), Y(12), X(24), Y(12));
                        g.DrawRectangle(pen, X(24), Y(8), 8 * s, 8 * s);
                        g.DrawRectangle(pen, X(4), Y(24), 6 * s, 8 * s);
                        // Cable and installer return early; every other kind falls through to the
                        // printer drawing.
                        return;
                    case AC.AgentCardKind.Installer:                    // a package with a download arrow
                        g.DrawRectangle(pen, X(10), Y(8), 20 * s, 24 * s);
                        g.DrawLine(pen, X(20), Y(13), X(20), Y(24));
                        g.DrawLine(pen, X(15), Y(20), X(20), Y(25));
                        g.DrawLine(pen, X(25), Y(20), X(20), Y(25));
                        return;
                }
                // A printer and its paper feed.
                g.DrawRectangle(pen, X(7), Y(15), 26 * s, 12 * s);       // the body
                g.DrawLine(pen, X(12), Y(15), X(12), Y(10));             // the paper feeding up into it
                g.DrawLine(pen, X(12), Y(10), X(28), Y(10));
                g.DrawLine(pen, X(28), Y(10), X(28), Y(15));
                if (_card.Kind == AC.AgentCardKind.Receipt)              // a tab trailing out the front
                    g.DrawLines(pen, new[] { new PointF(X(14), Y(27)), new PointF(X(14), Y(34)), new PointF(X(17), Y(32)),
                        new PointF(X(20), Y(34)), new PointF(X(23), Y(32)), new PointF(X(26), Y(34)), new PointF(X(26), Y(27)) });
                else if (_card.Kind == AC.AgentCardKind.Label)           // two labels on the way out
                { g.FillRectangle(solid, X(13), Y(29), 6 * s, 4 * s); g.FillRectangle(solid, X(21), Y(29), 6 * s, 4 * s); }
                else                                                     // the regular sheet coming out
                    g.DrawRectangle(pen, X(12), Y(27), 16 * s, 7 * s);
                // The power light — what every printer has.
                g.FillEllipse(solid, X(28), Y(19), 2.5f * s, 2.5f * s);
            }
        }
    }
}
