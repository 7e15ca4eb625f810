/*
 * Registers one chat command that hands its subcommands to BoardSaves, passing the board the
 * player currently stands at from BoardFeature. The first argument picks save, load or delete.
 * Anything else, including no argument at all, lists the saved names. All remaining arguments are
 * joined into a single board name.
 */
using System;
using System.Linq;

namespace TogetherPlus
{
    /// <summary>Save the board you are standing at, and paint a saved one back onto the shared surface.</summary>
    internal static class BoardCommands
    {
        public static void Register()
        {
            Commands.Add(new Command
            {
                Name = "board",
                Usage = "/board save [name] | load <name> | list | delete <name>",
                Description = "Save the board you stand at, or paint a saved one back.",
                Complete = a => a.Length <= 1
                    ? new[] { "save", "load", "list", "delete" }
                    : a[0] == "load" || a[0] == "delete" ? BoardSaves.Names() : null,
                Run = a =>
                {
                    var mgr = BoardFeature.Mgr;
                    var sub = a.Length > 0 ? a[0].ToLowerInvariant() : "list";
                    // Joining with spaces lets names contain spaces, e.g. "/board save my big map"
                    // saves under "my big map".
                    var name = a.Length > 1 ? string.Join(" ", a, 1, a.Length - 1) : "";
                    switch (sub)
                    {
                        case "save":   BoardSaves.Save(BoardFeature.CurrentBoard(mgr), name); break;
                        // Load needs a name, while save accepts an empty one and picks its own.
                        case "load":   if (name.Length == 0) Game.Say("Usage: /board load <name>"); else BoardSaves.Load(BoardFeature.CurrentBoard(mgr), mgr, name); break;
                        case "delete": if (!BoardSaves.Delete(name)) Game.Say("No saved board called \"" + name + "\"."); break;
                        // Unknown subcommands fall through to the listing as well.
                        default:
                            var names = BoardSaves.Names().ToList();
                            Game.Notify("<color=#8ab4f8>[TP]</color> " +
                                (names.Count == 0 ? L.T("Nothing saved yet.")
                                                  : (L.German ? "Gespeicherte Tafeln: " : "Saved boards: ") + string.Join(", ", names.ToArray())));
                            break;
                    }
                },
            });
        }
    }
}
