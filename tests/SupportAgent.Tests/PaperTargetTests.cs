/*
 * Checks PaperTarget. It turns a size token such as W50H30 into the pipe-separated spec the
 * printing script splits, a canonical token and a description. It also rejects unsupported tokens,
 * sorts sizes into label, roll or sheet, and picks a printer's dominant kind.
 */
using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;
using Xunit;

namespace SupportAgent.Tests
{
    public class PaperTargetTests
    {
        /// <summary>
        /// Tokens are trimmed and upper-cased, so " w72h23.1 " becomes W72H23.1. The spec keeps a
        /// dot decimal under vi-VN, while the description shows 23,1. A width with no height, W48,
        /// gives a roll spec with 0 as its height.
        /// </summary>
        [Theory]
        [InlineData("W50H30", "label|50|30|50|50|1", "W50H30", "tem 50 × 30 mm")]
        [InlineData(" w72h23.1 ", "label|72|23.1|72|72|1", "W72H23.1", "tem 72 × 23,1 mm")]
        [InlineData("W72H400", "roll|72|400|70|82.5|1", "W72H400", "giấy cuộn 72 mm")]
        [InlineData("W48", "roll|48|0|46|58.5|1", "W48", "giấy cuộn 48 mm")]
        [InlineData("W210H297", "sheet|210|297|210|210|1", "W210H297", "giấy 210 × 297 mm")]
        public void Parse_GivesTheSpecTheScriptSplits_WhateverTheCulture(string token, string spec, string canonical, string describe)
        {
            // Saved so that finally can put the thread's culture back for later tests.
            var before = Thread.CurrentThread.CurrentCulture;
            // The script parses with the invariant culture, so a comma-decimal machine must not leak in.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("vi-VN");
            try
            {
                var target = PaperTarget.Parse(token);
                Assert.Equal(spec, target.Spec);
                Assert.Equal(canonical, target.Token);
                Assert.Equal(describe, target.Describe);
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("A4")]
        [InlineData("50x30")]
        [InlineData("W50H30mm")]
        [InlineData("W72H")]
        [InlineData("W0H30")]
        [InlineData("W50H0")]
        [InlineData("W50H3276.8")]
        public void Parse_UnsupportedSize_IsNull(string? token)
        {
            Assert.Null(PaperTarget.Parse(token));
        }

        /// <summary>
        /// A label needs a width of at most 110 and a height of at most 200. So 110 × 200 is a
        /// label and 110 × 200.1 a roll, while 110.1 × 30 and 210 × 297 are sheets.
        /// </summary>
        [Theory]
        [InlineData(50, 30, "label")]
        [InlineData(110, 200, "label")]
        [InlineData(80, 297, "roll")]
        [InlineData(110, 200.1, "roll")]
        [InlineData(110.1, 30, "sheet")]
        [InlineData(210, 297, "sheet")]
        public void KindFor_SplitsOnTheLabelLimits(double width, double height, string kind)
        {
            Assert.Equal(kind, PaperTarget.KindFor(width, height));
        }

        /// <summary>
        /// Ties go to the kind listed first: roll,sheet gives roll. An empty list gives null.
        /// </summary>
        [Theory]
        [InlineData("label,label,roll,sheet", "label")]
        [InlineData("label,roll,roll,sheet,sheet,sheet", "sheet")]
        [InlineData("roll,sheet", "roll")]
        [InlineData("", null)]
        public void PrinterKind_IsTheMostCommonKind_TiesToTheFirstListed(string kinds, string? expected)
        {
            var sizes = new JArray();
            foreach (var kind in kinds.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                sizes.Add(new JObject { ["kind"] = kind });

            Assert.Equal(expected, PaperTarget.PrinterKind(sizes));
        }
    }
}
