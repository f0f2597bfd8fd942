/*
 * Drives the app's WinForms controls on a UI thread through UiThread.Run. CodeBox is a digit-only
 * code field, fed keystrokes through a small subclass that calls its protected key handlers. The
 * CodeBox tests check what Value keeps after typing, Backspace, assignment and a clipboard paste,
 * and when Submitted fires. UiScale fits a window to the working area of the screen under the
 * cursor and rescales fonts to match. Its static Factor is shared by every test, so each UiScale
 * test ends with Fit(1, 1, 96f) in a finally block: a one-pixel window always fits, which puts the
 * factor back to 1.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SupportAgent.App;
using Xunit;

namespace SupportAgent.Tests
{
    // Needs an X display (xvfb-run): the controls, the screen and the clipboard.
    public class ControlsTests
    {
        // The keys a user presses, delivered the way WinForms hands them to the box.
        private sealed class KeyedBox : CodeBox
        {
            /// <summary>
            /// Each character becomes its own KeyPress event, so one string checks the box's
            /// filtering character by character, letters and spaces included.
            /// </summary>
            public void Type(string keys)
            {
                foreach (var c in keys) OnKeyPress(new KeyPressEventArgs(c));
            }

            /// <summary>
            /// Keys with no character, such as Back and Return, arrive through KeyDown instead.
            /// </summary>
            public void Press(Keys key) => OnKeyDown(new KeyEventArgs(key));
        }

        [Fact]
        public void CodeBox_TakesOnlyDigits_UpToItsLength_AndBackspaceTakesTheLastBack()
        {
            UiThread.Run(() =>
            {
                using (var box = new KeyedBox { Length = 6 })
                {
                    // The letter and the space are dropped, which leaves 4829.
                    box.Type("48a2 9");
                    // Backspace removes the last digit, the 9, which leaves 482.
                    box.Press(Keys.Back);
                    // Only three of these digits fit in the Length of 6, so 913 is taken and the
                    // trailing 777 is ignored.
                    box.Type("913777");
                    Assert.Equal("482913", box.Value);
                }
            });
        }

        [Fact]
        public void CodeBox_SubmitsOnEnter_NotOnTheLastDigit_AndNotWhileReadOnly()
        {
            UiThread.Run(() =>
            {
                using (var box = new KeyedBox { Length = 6 })
                {
                    var submitted = 0;
                    box.Submitted += (_, __) => submitted++;
                    // Filling all six digits must not submit on its own; only Return does.
                    box.Type("482913");
                    Assert.Equal(0, submitted);
                    box.Press(Keys.Return);
                    Assert.Equal(1, submitted);

                    // Connecting: the code shows, but neither keys nor Enter reach it.
                    box.ReadOnly = true;
                    // While ReadOnly is set, Back must leave the digits alone and Return must not
                    // raise Submitted; the two asserts below check both.
                    box.Press(Keys.Back);
                    box.Press(Keys.Return);
                    Assert.Equal(1, submitted);
                    Assert.Equal("482913", box.Value);
                }
            });
        }

        [Theory]
        [InlineData("482 913", "482913")]
        [InlineData("Mã: 48-29-13, gọi 0901234567", "482913")]
        [InlineData(null, "")]
        public void CodeBox_Value_KeepsTheFirstDigits_AndAChangeClearsInvalid(string? given, string kept)
        {
            UiThread.Run(() =>
            {
                // The box starts with a value and Invalid set, so each case can show that
                // assigning Value clears Invalid, even when the new value is null.
                using (var box = new CodeBox { Length = 6, Value = "1", Invalid = true })
                {
                    // From the mixed text, 48-29-13 yields 482913, and the phone number after it
                    // is cut off by the Length; null gives an empty Value.
                    box.Value = given;
                    Assert.Equal(kept, box.Value);
                    Assert.False(box.Invalid);
                }
            });
        }

        [Fact]
        public void CodeBox_PasteDigits_ReplacesTheCodeWithTheClipboardsDigits()
        {
            UiThread.Run(() =>
            {
                using (var box = new CodeBox { Length = 6, Value = "11" })
                {
                    // PasteDigits replaces the earlier "11" rather than appending to it, and it
                    // skips the words around the digits.
                    Clipboard.SetText("Mã hỗ trợ của bạn: 482 913");
                    box.PasteDigits();
                    Assert.Equal("482913", box.Value);

                    // Text without a digit leaves the code as it was.
                    Clipboard.SetText("xin chào");
                    box.PasteDigits();
                    Assert.Equal("482913", box.Value);
                }
            });
        }

        [Fact]
        public void UiScale_Fit_ShrinksAWindowTooTallForTheScreen_AndNeverGrowsOne()
        {
            UiThread.Run(() =>
            {
                // The working area excludes the taskbar, and it comes from the same screen that
                // UiScale measures against.
                var area = Screen.FromPoint(Cursor.Position).WorkingArea;
                try
                {
                    // At this DPI the 700-pixel window would stand a quarter taller than the screen.
                    var dpi = 96f * 1.25f * area.Height / 700f;
                    UiScale.Fit(680, 700, dpi);
                    // 1 / 1.25 = 0.8 is the most the factor can be; the title bar has to fit as
                    // well, which can push it lower.
                    Assert.InRange(UiScale.Factor, 0.6f, 0.8f);
                    Assert.True(700 * dpi / 96f * UiScale.Factor + SystemInformation.CaptionHeight <= area.Height);

                    // At half that DPI the window takes only half the area, and the factor stays
                    // at 1 rather than growing.
                    UiScale.Fit(680, 700, 96f * area.Height / 700f / 2f);
                    Assert.Equal(1f, UiScale.Factor);
                }
                finally { UiScale.Fit(1, 1, 96f); }
            });
        }

        [Fact]
        public void UiScale_Apply_ScalesEachFontOnce_EvenOneMadeBeforeTheFit()
        {
            UiThread.Run(() =>
            {
                var area = Screen.FromPoint(Cursor.Position).WorkingArea;
                // A plain font that never went through UiScale.F, set on the button after the
                // button is created.
                var baseFont = new Font("Segoe UI", 10.5f);
                // AgentForm's ask layer takes its font before the window is fitted; Apply must still
                // bring it to the fitted size.
                var early = UiScale.F(new Font("Segoe UI", 10.5f));
                try
                {
                    // The window is 1.25 times too tall for the area, so Factor drops below 1 and
                    // scaled sizes differ from 10.5.
                    UiScale.Fit(680, 700, 96f * 1.25f * area.Height / 700f);
                    using (var root = new Panel { Font = early })
                    using (var button = UiTheme.NewPrimary("Kết nối"))
                    {
                        button.Font = baseFont;
                        root.Controls.Add(button);
                        UiScale.Apply(root);
                        var scaled = button.Font;
                        // For example, a factor of 0.75 expects 7.875, compared to two decimal
                        // places.
                        Assert.Equal(10.5f * UiScale.Factor, scaled.Size, 2);
                        Assert.Equal(10.5f * UiScale.Factor, root.Font.Size, 2);

                        // Assert.Same shows that a second Apply leaves an already scaled font as
                        // the same object, instead of scaling it to 10.5 × Factor².
                        UiScale.Apply(root);
                        Assert.Same(scaled, button.Font);
                    }
                }
                finally { UiScale.Fit(1, 1, 96f); }
            });
        }
    }
}
