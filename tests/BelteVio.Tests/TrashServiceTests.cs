/*
 * Tests TrashService, which moves ("stash") or copies ("backup") a file or folder into a per-entry
 * folder named by its id under trash/items in the data dir, and restores it with Undo. Tests go
 * through both the trash tools and the service directly. They cover the per-item and total size
 * limits, the force flag when the original path is occupied again, and how a new instance treats
 * the journal and folders on reload. Failures come back as strings that start with the localized
 * error prefix, which the tests match.
 */
using System.Text.Json;
using BelteVio.Helpers;
using BelteVio.Services;

namespace BelteVio.Tests;

[Collection("DataDir")]
public class TrashServiceTests
{
    private static readonly string Items = Path.Combine(AppPaths.DataDir, "trash", "items");
    /// <summary>
    /// Built with Loc.L so it matches whatever language the service uses for its messages.
    /// </summary>
    private static readonly string Error = Loc.L("Fehler: ", "Error: ");

    private static string NewFile(string text = "old")
    {
        var path = Path.Combine(McpHarness.TempDir(), "a.txt");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task Tools_StashListUndo()
    {
        var trash = new TrashService(McpHarness.Log);
        using var mcp = new McpHarness(SystemTools.Create(new JobService(McpHarness.Log), trash, new SecretService(McpHarness.Log)));
        var path = NewFile();
        var (stashed, err) = await mcp.CallAsync("trash_stash", new { path });
        Assert.False(err, stashed);
        var id = JsonDocument.Parse(stashed).RootElement.GetProperty("id").GetString()!;
        Assert.False(File.Exists(path));
        Assert.Contains(id, (await mcp.CallAsync("trash_list")).Text);
        Assert.False((await mcp.CallAsync("trash_undo", new { id })).IsError);
        Assert.Equal("old", File.ReadAllText(path));
        // The first undo consumed the entry, so a second undo of the same id must fail.
        Assert.True((await mcp.CallAsync("trash_undo", new { id })).IsError);
    }

    [Theory]
    [InlineData(false, "stash")]
    [InlineData(false, "backup")]
    [InlineData(true, "stash")]
    [InlineData(true, "backup")]
    public void StashAndUndo_FilesAndFolders(bool isDir, string action)
    {
        var file = NewFile();
        // For the folder case the whole temp directory holding a.txt is trashed, and the file is
        // then read back inside it.
        var path = isDir ? Path.GetDirectoryName(file)! : file;
        var trash = new TrashService(McpHarness.Log);
        var (id, _) = trash.Stash(path, action);
        var entry = trash.List().Single(e => e.Id == id);
        // backup copies and leaves the original in place, while stash moves it away.
        Assert.Equal(action == "backup", File.Exists(file));
        Assert.Equal("old", File.ReadAllText(isDir ? Path.Combine(entry.Stored, "a.txt") : entry.Stored));

        // After a backup the original still exists, so it is removed here to let Undo without
        // force find a free path.
        if (action == "backup") { if (isDir) Directory.Delete(path, true); else File.Delete(path); }
        Assert.DoesNotContain(Error, trash.Undo(id!, false));
        Assert.Equal("old", File.ReadAllText(file));
        // A successful undo removes both the stored copy's folder and the list entry.
        Assert.False(Directory.Exists(Path.Combine(Items, id!)));
        Assert.DoesNotContain(trash.List(), e => e.Id == id);
    }

    [Fact]
    public void Undo_OccupiedPathNeedsForce_BacksUpCurrentVersion()
    {
        var path = NewFile();
        var trash = new TrashService(McpHarness.Log);
        var (id, _) = trash.Stash(path, "stash");
        File.WriteAllText(path, "new");
        // Without force an occupied path is refused, and the newer content stays as it was.
        Assert.StartsWith(Error, trash.Undo(id!, false));
        Assert.Equal("new", File.ReadAllText(path));

        // With force the current "new" file is saved as a fresh backup entry before "old" is
        // restored.
        Assert.DoesNotContain(Error, trash.Undo(id!, true));
        Assert.Equal("old", File.ReadAllText(path));
        var backup = trash.List().First(e => e.Original == path);
        Assert.Equal("backup", backup.Action);
        Assert.Equal("new", File.ReadAllText(backup.Stored));

        // A current version that cannot be backed up (over 250 MB) stays, and nothing is restored.
        var (id2, _) = trash.Stash(path, "stash");
        // SetLength grows the file past MaxItemBytes without writing content, so the forced backup
        // of the current version must fail. That failure blocks the restore and keeps the entry.
        using (var fs = new FileStream(path, FileMode.Create)) fs.SetLength(TrashService.MaxItemBytes + 1);
        Assert.StartsWith(Error, trash.Undo(id2!, true));
        Assert.Equal(TrashService.MaxItemBytes + 1, new FileInfo(path).Length);
        Assert.Contains(trash.List(), e => e.Id == id2);
        File.Delete(path);
    }

    [Fact]
    public void Undo_ForceAtTotalLimit_KeepsTheEntryBeingRestored()
    {
        var trashDir = Path.Combine(AppPaths.DataDir, "trash");
        // Removing the whole trash makes the size totals start from zero for the sum below.
        if (Directory.Exists(trashDir)) Directory.Delete(trashDir, true);
        var path = NewFile();
        var trash = new TrashService(McpHarness.Log);
        var (id, _) = trash.Stash(path, "stash");
        // Two large entries fill the trash to exactly its total limit; the oldest is the one undone.
        foreach (var size in new[] { TrashService.MaxItemBytes, TrashService.MaxTotalBytes - TrashService.MaxItemBytes - 3 })
        {
            var big = NewFile();
            // Sizes: 3 bytes ("old") + MaxItemBytes + (MaxTotalBytes − MaxItemBytes − 3) =
            // MaxTotalBytes exactly.
            using (var fs = new FileStream(big, FileMode.Open)) fs.SetLength(size);
            Assert.NotNull(trash.Stash(big, "stash").id);
        }
        File.WriteAllText(path, "new");
        // Forcing makes a 3-byte backup of "new", which exceeds the total. The undo must still
        // restore "old", so the entry being restored cannot be the one dropped to make room.
        Assert.DoesNotContain(Error, trash.Undo(id!, true));
        Assert.Equal("old", File.ReadAllText(path));
        Directory.Delete(trashDir, true);
    }

    [Fact]
    public void Undo_StoredDataGone_DropsEntry()
    {
        var trash = new TrashService(McpHarness.Log);
        var (id, _) = trash.Stash(NewFile(), "stash");
        // Removes the stored copy behind the service's back while the list entry remains.
        Directory.Delete(Path.Combine(Items, id!), true);
        Assert.StartsWith(Error, trash.Undo(id!, false));
        Assert.DoesNotContain(trash.List(), e => e.Id == id);
    }

    [Fact]
    public void Stash_RefusesItemOver250MB()
    {
        var path = NewFile();
        // Extends the file to one byte over the limit without writing data.
        using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(TrashService.MaxItemBytes + 1);
        var (id, error) = new TrashService(McpHarness.Log).Stash(path, "stash");
        Assert.Null(id);
        Assert.NotNull(error);
        Assert.True(File.Exists(path));
        File.Delete(path);
    }

    [Fact]
    public void Load_KeepsJournal_PurgesOrphans()
    {
        var (id, _) = new TrashService(McpHarness.Log).Stash(NewFile(), "backup");
        // A folder under trash/items whose id no journal entry has; constructing a service is
        // expected to delete it.
        var orphan = Path.Combine(Items, "0rphan00");
        Directory.CreateDirectory(orphan);
        File.WriteAllText(Path.Combine(orphan, "x"), "x");

        var reloaded = new TrashService(McpHarness.Log);
        Assert.False(Directory.Exists(orphan));
        var stored = reloaded.List().Single(e => e.Id == id).Stored;
        Assert.True(File.Exists(stored));

        // An unreadable journal makes no item folder an orphan.
        var journal = Path.Combine(AppPaths.DataDir, "trash", "journal.json");
        var text = File.ReadAllText(journal);
        // Dropping the last character leaves invalid JSON.
        File.WriteAllText(journal, text[..^1]);
        // A service built over the broken journal must not treat the existing item folders as
        // orphans, so the earlier stored file survives.
        new TrashService(McpHarness.Log).Stash(NewFile(), "backup");
        Assert.True(File.Exists(stored));
        // Restores the journal for later tests sharing the data dir.
        File.WriteAllText(journal, text);
    }
}
