/*
 * Covers tray helpers that run without any window. These are display aliases kept per item kind in
 * a shared file, a delay that reveals an item's path once after it stays under the pointer, the
 * interface preferences file, and swapping the global hotkey through injected register and
 * unregister callbacks. Times and registration results are passed in, so the tests neither wait on
 * a clock nor touch the system.
 */
using RalviTia.Tray;

namespace RalviTia.Tray
{
    // The hotkey ids of NativeMethods.cs, which needs WinForms.
    internal static class ForegroundHelper { public const int TrayHotkeyId = 0x5051; }
}

namespace RalviTia.Tests
{
    public sealed class TrayTests : IDisposable
    {
        /// <summary>
        /// A fresh directory for each test, deleted with its contents by Dispose.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("ralvitia-tray-").FullName;

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void AliasesAreNormalizedKeptPerKindAndPersisted()
        {
            // Runs of spaces and tabs collapse to one space and the ends are trimmed. Blank text
            // means no alias, while a line break or 201 characters throw.
            Assert.Equal("Fotos de casa", ItemAliasStore.Normalize("  Fotos \t de   casa "));
            Assert.Null(ItemAliasStore.Normalize("   "));
            Assert.Throws<ArgumentException>(() => ItemAliasStore.Normalize("a\nb"));
            Assert.Throws<ArgumentException>(() => ItemAliasStore.Normalize(new string('x', 201)));
            string file = Path.Combine(root, "aliases.json");
            var store = new ItemAliasStore(file);
            store.Set(ListedItemKind.Folder, "ID1", " Fotos ");
            // Ids match regardless of case but kinds are kept apart, and Display falls back to the
            // given path when there is no alias.
            Assert.Equal("Fotos", store.Get(ListedItemKind.Folder, "id1"));
            Assert.Equal("", store.Get(ListedItemKind.VirtualDisk, "ID1"));
            Assert.Equal("C:\\Disco.vhdx", store.Display(ListedItemKind.VirtualDisk, "ID1", "C:\\Disco.vhdx"));
            // A second store over the same file sees the saved alias. When it clears the alias
            // with an empty string, the first store sees that only after Reload.
            var other = new ItemAliasStore(file);
            Assert.Equal("Fotos", other.Display(ListedItemKind.Folder, "ID1", "C:\\Fotos"));
            other.Set(ListedItemKind.Folder, "ID1", "");
            store.Reload();
            Assert.Equal("C:\\Fotos", store.Display(ListedItemKind.Folder, "ID1", "C:\\Fotos"));
            store.Set(ListedItemKind.Folder, "ID2", "Casa");
            // While the file is locked, Set throws IOException, yet the alias saved before the
            // lock is still read back by a new store.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Throws<IOException>(() => store.Set(ListedItemKind.VirtualDisk, "D1", "Disco"));
            Assert.Equal("Casa", new ItemAliasStore(file).Get(ListedItemKind.Folder, "ID2"));
            // A malformed file makes Reload yield no aliases instead of throwing.
            File.WriteAllText(file, "{");
            store.Reload();
            Assert.Equal("", store.Get(ListedItemKind.Folder, "ID1"));
        }

        [Fact]
        public void PathIsRevealedOnceAfterTwoSecondsOnTheSameItem()
        {
            var reveal = new DelayedPathReveal();
            // Observing a at 0 s starts the wait, and seeing a again at 1 s does not restart it.
            // At 1.9 s nothing is ready; the path comes at 2 s and only once.
            var now = DateTimeOffset.UtcNow;
            Assert.True(reveal.Observe("a", "C:\\A", now));
            Assert.False(reveal.Observe("a", "C:\\A", now.AddSeconds(1)));
            Assert.Null(reveal.Take(now.AddSeconds(1.9)));
            Assert.Equal("C:\\A", reveal.Take(now.AddSeconds(2)));
            Assert.Null(reveal.Take(now.AddSeconds(5)));
            // Observing b at 5 s starts a new wait, which is cancelled. Observing b again at 9 s
            // with restart rearms it, so the path comes at 11 s, and after Clear b counts as new.
            Assert.True(reveal.Observe("b", "C:\\B", now.AddSeconds(5)));
            Assert.Null(reveal.Take(now.AddSeconds(6)));
            reveal.Cancel();
            Assert.Null(reveal.Take(now.AddSeconds(9)));
            Assert.False(reveal.Observe("b", "C:\\B", now.AddSeconds(9), restart: true));
            Assert.Equal("C:\\B", reveal.Take(now.AddSeconds(11)));
            reveal.Clear();
            Assert.True(reveal.Observe("b", "C:\\B", now.AddSeconds(12)));
        }

        [Fact]
        public void PreferencesRoundTripAndFallBackToDefaults()
        {
            string file = Path.Combine(root, "interface.json");
            // A missing file gives defaults: all three flags on and daily update checks.
            var defaults = UserInterfacePreferences.Load(file);
            Assert.True(defaults.StartWithWindows && defaults.ShowProtectConfirmation && defaults.ShowUnprotectConfirmation);
            Assert.Equal(UpdateFrequency.Daily, defaults.UpdateFrequency);
            defaults.ShowUnprotectConfirmation = false;
            defaults.UpdateFrequency = UpdateFrequency.Weekly;
            defaults.TrayHotkey = new TrayHotkeySettings { Modifiers = 0x6, Key = 0x71 };
            defaults.Save(file);
            // The modifiers and key load back and print as Ctrl+Shift+F2, so both the values and
            // their text survive a save.
            var loaded = UserInterfacePreferences.Load(file);
            Assert.Equal((false, UpdateFrequency.Weekly, "Ctrl+Shift+F2"), (loaded.ShowUnprotectConfirmation, loaded.UpdateFrequency, loaded.TrayHotkey.ToString()));
            // This file names only some settings. StartWithWindows is taken from it, but the
            // stored hotkey is not used and Alt+Shift+Windows+P loads instead.
            File.WriteAllText(file, "{\"TrayHotkey\":{\"Modifiers\":8,\"Key\":65},\"StartWithWindows\":false}");
            loaded = UserInterfacePreferences.Load(file);
            Assert.Equal(("Alt+Shift+Windows+P", false), (loaded.TrayHotkey.ToString(), loaded.StartWithWindows));
            // Saving over a locked file throws, and the file keeps its earlier content. A
            // malformed file falls back to the defaults.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Throws<IOException>(() => UserInterfacePreferences.Load(file).Save(file));
            Assert.False(UserInterfacePreferences.Load(file).StartWithWindows);
            File.WriteAllText(file, "[");
            Assert.True(UserInterfacePreferences.Load(file).StartWithWindows);
        }

        [Fact]
        public void HotkeyChangeKeepsTheOldOneUntilTheNewOneIsRegistered()
        {
            var registered = new Dictionary<int, uint>();
            bool refuse = false;
            // The fake registrar records id and key, or refuses everything while refuse is set;
            // unregistering removes the id.
            var hotkey = new TrayHotkeyRegistration((id, value) => { if (refuse) return false; registered[id] = value.Key; return true; }, id => registered.Remove(id));
            hotkey.Start(TrayHotkeySettings.Default);
            Assert.True(hotkey.Registered);
            int first = hotkey.ActiveId;
            // A change registers the new hotkey under a new id and removes the old id, leaving
            // only Ctrl+K registered.
            Assert.True(hotkey.Change(new TrayHotkeySettings { Modifiers = 0x2, Key = 0x4B }, false));
            Assert.NotEqual(first, hotkey.ActiveId);
            Assert.Equal(new Dictionary<int, uint> { [hotkey.ActiveId] = 0x4B }, registered);
            Assert.Equal("Ctrl+K", hotkey.Current);
            // Modifiers 0x4 with the same key is refused. When the registrar refuses, Change
            // returns false and Ctrl+K stays current and registered.
            Assert.False(hotkey.Change(new TrayHotkeySettings { Modifiers = 0x4, Key = 0x4B }, false));
            refuse = true;
            Assert.False(hotkey.Change(new TrayHotkeySettings { Modifiers = 0x1, Key = 0x4C }, false));
            Assert.Equal(("Ctrl+K", true), (hotkey.Current, registered.ContainsKey(hotkey.ActiveId)));
            // Release unregisters everything. A later Start while registration is still refused
            // leaves nothing registered.
            hotkey.Release();
            Assert.Empty(registered);
            Assert.False(hotkey.Registered);
            hotkey.Start(TrayHotkeySettings.Default);
            Assert.False(hotkey.Registered);
        }
    }
}
