using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace TogetherPlus.Tests
{
    [Collection("Player")]
    public class BoardTests
    {
        readonly Player _p;
        public BoardTests(Player p) { _p = p; }

        // The first extra colour's swatch in the palette panel (its default place at 1920x1080).
        const string Swatch0 = "!clickat 1306 835";

        /// <summary>Cells of the board at the origin painted in an extra colour (index 6 and up, stored + 1).</summary>
        static int ExtraCells()
        {
            return UnityEngine.Object.FindObjectsOfType<QuadPainterGPU>()
                .Sum(q => q.PaintColors == null ? 0 : q.PaintColors.Sum(c => c.Ints.Count(v => v > 6)));
        }

        static int PaintedCells()
        {
            return UnityEngine.Object.FindObjectsOfType<QuadPainterGPU>()
                .Sum(q => q.PaintColors == null ? 0 : q.PaintColors.Sum(c => c.Ints.Count(v => v > 0)));
        }

        /// <summary>Extra-colour cells in a saved board file (runs "v*n" with v above 6).</summary>
        static int ExtraCellsIn(string file)
        {
            if (!File.Exists(file)) return 0;
            return Regex.Matches(File.ReadAllText(file), @"(\d+)\*(\d+)")
                .Where(m => int.Parse(m.Groups[1].Value) > 6).Sum(m => int.Parse(m.Groups[2].Value));
        }

        /// <summary>Walks to the board and opens it; back to the start afterwards.</summary>
        void OpenBoard() { _p.Home(); _p.Type("!key W 2.4", "!key B", "!wait 0.5"); }
        void CloseBoard() { _p.Type("!key B", "!key S 2.4", "!wait 0.3"); }

        /// <summary>Holds the left button from where the mouse is to (x, y).</summary>
        void Drag(float x, float y)
        {
            TypedInput.PressKey(KeyCode.Mouse0, 0.6f);
            _p.Type("!wait 0.1", "!mouse " + x + " " + y, "!wait 0.8");
        }

        [Fact]
        public void PaletteExtraColoursSpongesSaveLoadClearAndGrip()
        {
            var m = DrawingManager.I;
            var inv = InventoryManager.I;
            string boards = _p.File("persistent/TogetherPlus/boards");
            OpenBoard();
            try
            {
                Assert.Equal(6 + 48, m.BrushColors.Count);
                int chalk = inv.GetItemCount(ShopItemType.ChalkWhite) - 1;
                _p.Type("!key Alpha1", "!mouse 900 450", "!key Mouse0 0.2");
                Assert.Equal(chalk, inv.GetItemCount(ShopItemType.ChalkWhite));   // a white stroke uses up one
                _p.Type(Swatch0);
                Assert.Equal(6, m.ChalkIndex);                       // past the game's six chalks
                _p.Type("!mouse 900 450", "!key Mouse0 0.2", "!mouse 1000 500", "!key Mouse0 0.2");
                Assert.Equal(2, ExtraCells());
                Assert.Equal(chalk, inv.GetItemCount(ShopItemType.ChalkWhite));   // no chalk used up

                _p.Type("!click Sponge S");
                Assert.True(m.IsEraser && !m.IsBigEraser);
                _p.Type("!click Sponge L");
                Assert.True(m.IsEraser && m.IsBigEraser);
                _p.Type(Swatch0);

                string shown = _p.Type("!click Save board", "!screen");
                string name = Regex.Match(shown, @"Board saved: ([^@]+?) @").Groups[1].Value;
                Assert.True(File.Exists(Path.Combine(boards, name + ".tpboard")), shown);

                _p.Type("!click Clear board");
                Assert.Equal(2, ExtraCells());                       // one click only arms it
                _p.Type("!click Sure?", "!wait 1");
                Assert.Equal(0, PaintedCells());

                _p.Type("!click Load board", "!click " + name);
                Assert.Equal(0, ExtraCells());                       // one click only arms it
                _p.Type("!click Load? Click again", "!wait 1");
                Assert.Equal(2, ExtraCells());

                // The palette's grip moves the panel; a right click puts it back.
                Assert.Contains("••• @1433,788", _p.Type("!screen"));
                _p.Type("!mouse 1475 800");
                Drag(1375, 700);
                Assert.Contains("••• @1333,688", _p.Type("!screen"));
                _p.Type("!mouse 1375 700", "!key Mouse1");
                Assert.Contains("••• @1433,788", _p.Type("!screen"));
                File.Delete(Path.Combine(boards, name + ".tpboard"));
            }
            finally
            {
                _p.Type("!click Clear board", "!click Sure?", "!wait 1");
                CloseBoard();
            }
        }

        [Fact]
        public void ToolsPaintLinesShapesAndText()
        {
            OpenBoard();
            try
            {
                _p.Type(Swatch0, "!click Line", "!mouse 800 400");
                Drag(1000, 400);
                int line = ExtraCells();
                Assert.True(line > 20, "line " + line);
                _p.Type("!click Box", "!mouse 800 450");
                Drag(900, 520);
                int box = ExtraCells() - line;
                Assert.True(box > 40, "box " + box);
                _p.Type("!click Oval", "!mouse 950 450");
                Drag(1050, 520);
                int oval = ExtraCells() - line - box;
                Assert.True(oval > 30, "oval " + oval);
                // The first click on the board takes the focus from the text field, the second writes.
                _p.Type("!click Text", "!field 1 Hi", "!mouse 900 560", "!key Mouse0 0.1", "!wait 0.3", "!key Mouse0 0.1");
                Assert.True(ExtraCells() - line - box - oval > 20);
                _p.Type("!click Pen");
            }
            finally
            {
                _p.Type("!click Clear board", "!click Sure?", "!wait 1");
                CloseBoard();
            }
        }

        [Fact]
        public void BoardCommandSaveListLoadDelete()
        {
            string file = _p.File("persistent/TogetherPlus/boards/tboard.tpboard");
            OpenBoard();
            try
            {
                _p.Type(Swatch0, "!mouse 900 450", "!key Mouse0 0.2");
                _p.Type("/board save tboard");
                Assert.Equal(1, ExtraCellsIn(file));
                Assert.Contains("Saved boards: tboard", _p.Type("/board list"));
                _p.Type("!click Clear board", "!click Sure?", "!wait 1");
                Assert.Equal(0, PaintedCells());
                _p.Type("/board load tboard", "!wait 1");
                Assert.Equal(1, ExtraCells());
                _p.Type("/board delete tboard");
                Assert.False(File.Exists(file));
            }
            finally
            {
                _p.Type("!click Clear board", "!click Sure?", "!wait 1");
                CloseBoard();
            }
        }

        static void Until(Func<bool> done, Action again)
        {
            var until = DateTime.UtcNow.AddSeconds(40);
            while (!done())
            {
                if (DateTime.UtcNow > until) throw new Exception("timed out");
                again();
                System.Threading.Thread.Sleep(500);
            }
        }

        [Fact]
        public void StrokesInExtraColourReachBeta()
        {
            using (var two = new Players())
            {
                string file = Path.Combine(two.Data, "Beta", "persistent/TogetherPlus/boards/seen.tpboard");
                two.Beta.Type("!key W 2.4", "!key B").WaitFor("Board mode");
                two.Alpha.Type("!key W 2.4", "!key B").WaitFor("Board mode");
                two.Alpha.Type(Swatch0, "!mouse 900 450", "!key Mouse0 0.2", "!click Line", "!mouse 1000 500", "!key Mouse0 0.2",
                    "!click Text", "!field 1 Hi", "!mouse 900 560", "!key Mouse0 0.1", "!wait 0.3", "!key Mouse0 0.1");
                Until(() => ExtraCellsIn(file) > 20, () => two.Beta.Type("/board save seen"));
            }
        }

        [Fact]
        public void LateJoinerGetsTheExtraColourCells()
        {
            using (var two = new Players())
            {
                string file = Path.Combine(two.Data, "Beta", "persistent/TogetherPlus/boards/late.tpboard");
                two.Beta.Type("!leave").WaitFor("left the lobby");
                two.Alpha.Type("!key W 2.4", "!key B").WaitFor("Board mode");
                two.Alpha.Type("!key Alpha2", "!mouse 800 450", "!key Mouse0 0.2", Swatch0, "!mouse 900 450", "!key Mouse0 0.2", "!mouse 1000 500", "!key Mouse0 0.2", "!scene").WaitFor("ChalkBoard");
                two.Beta.Type("!join Test").WaitFor("Joined lobby");
                two.Beta.Type("!key W 2.4", "!key B").WaitFor("Board mode");
                // Both the extra-colour cells and the red stroke (stored 2).
                Until(() => ExtraCellsIn(file) == 2 && Regex.IsMatch(File.ReadAllText(file), @"\b2\*"), () => two.Beta.Type("/board save late"));
            }
        }
    }
}
