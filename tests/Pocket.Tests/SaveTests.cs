/*
 * Exercises the save store, with each test on its own temporary data folder. A slot written twice
 * reads back with only the store-stamped fields differing, and it keeps a thumbnail, a stamp file
 * and a backup of the earlier write. A manual asynchronous save whose system record cannot be
 * written reports that failure through a result delivered by PumpWrites. A slot file that no
 * longer parses is read from its backup. StartGame must run first in each test, because the save
 * folder is taken from the store after PlayerHost.Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Pocket;
using UnityEngine;
using Xunit;

public class SaveTests
{
    // Each test starts the game on a fresh data folder and returns its save folder.
    static string StartGame()
    {
        // The GUID in "N" form makes the root unique on each call, so saves from one test cannot
        // show up in another.
        var root = Path.Combine(Path.GetTempPath(), "pocket-save-" + Guid.NewGuid().ToString("N"));
        PlayerHost.Start(typeof(SaveStore).Assembly, root);
        // SaveDirectory is read only after Start, so it points inside the new root.
        return SaveStore.SaveDirectory;
    }

    /// <summary>
    /// Only the label differs between saves made here, so the backup check can tell the two writes
    /// apart by label alone.
    /// </summary>
    static GameSaveData Save(string label) => new GameSaveData
    {
        label = label,
        progress = new GameProgressData { flowId = "pocket.main", stepId = "scene/intro", stepKind = "dialogue", visit = 1 },
        dialogue = new AdvSaveData
        {
            sceneId = "intro", lineId = "l3", index = 3,
            events = new List<AdvSaveEvent> { new AdvSaveEvent { type = "pick", id = "a", n = 1, at = 2 } },
        },
    };

    /// <summary>
    /// An 8×4 RGB texture encoded as PNG supplies the thumbnail bytes; its pixels are never
    /// checked.
    /// </summary>
    static byte[] Png() => new Texture2D(8, 4, TextureFormat.RGB24, false).EncodeToPNG();

    [Fact]
    public void GameSaveReadsBackWithThumbnailAndBackup()
    {
        var dir = StartGame();
        Assert.True(SaveStore.WriteGameSlot(1, Save("first"), Png()));
        var saved = Save("second");
        // The second write to the same slot is what leaves the first one, labelled "first", in
        // save_1.json.bak.
        Assert.True(SaveStore.WriteGameSlot(1, saved, Png()));

        // RefreshSlot comes before the read, as in the corrupt-slot test, where the file on disk
        // is changed outside the store.
        SaveStore.RefreshSlot(1);
        var read = SaveStore.ReadGameSlot(1);
        // The store stamps what it writes; everything else must come back as given.
        var expected = saved.Copy();
        // The stamped values are copied from the read result into both the top level and the
        // nested dialogue. That way the JSON comparison checks only the fields the caller
        // supplied.
        expected.productId = read.productId;
        expected.edition = expected.dialogue.edition = read.edition;
        expected.dialogue.productId = read.productId;
        expected.savedAt = expected.dialogue.savedAt = read.savedAt;
        expected.savedUtcTicks = expected.dialogue.savedUtcTicks = read.savedUtcTicks;
        expected.playSeconds = expected.dialogue.playSeconds = read.playSeconds;
        Assert.Equal(expected.ToJson(), read.ToJson());
        // stepState was never set by Save and stays null through the round trip.
        Assert.Null(read.stepState);
        // gameVersion comes back as 1 even though Save never sets it.
        Assert.Equal(1, read.gameVersion);

        var thumb = Path.Combine(dir, "save_1.png");
        // The .stamp file next to the thumbnail holds the save's savedUtcTicks as decimal text,
        // which ties the image to this exact write.
        Assert.Equal(read.savedUtcTicks.ToString(), File.ReadAllText(thumb + ".stamp"));
        Assert.NotNull(SaveStore.ReadThumbSprite(1));
        Assert.Equal("first", GameSaveData.Parse(File.ReadAllText(Path.Combine(dir, "save_1.json.bak"))).label);
    }

    [Fact]
    public void ManualSaveReportsFailedSystemWrite()
    {
        var dir = StartGame();
        // A folder where system.json belongs makes the progress record unwritable.
        Directory.CreateDirectory(Path.Combine(dir, "system.json"));
        ManualSaveResult result = null;
        // The callback is the only place result is set, so the loop below waits on it.
        SaveStore.SaveGameManualWithResultAsync(3, Save("manual"), Png(), r => result = r);
        // Completions arrive on the main thread through the per-frame pump.
        for (int i = 0; result == null && i < 10000; i++)
        {
            // The loop runs at most 10000 rounds of a 1 ms sleep plus a pump, and it ends as soon
            // as the callback has run.
            Thread.Sleep(1);
            SaveStore.PumpWrites();
        }
        Assert.NotNull(result);
        // The slot file was written, yet Succeeded is false while SystemError is set, so success
        // covers the system record as well.
        Assert.True(result.Slot.SlotWritten);
        Assert.NotNull(result.SystemError);
        Assert.False(result.Succeeded);
        Assert.NotNull(SaveStore.LastError);
        // The failure is still kept in LastError after the queue has drained.
        Assert.False(SaveStore.HasPendingWrites);
        // Writable again, so the next start can flush the record before leaving this folder.
        Directory.Delete(Path.Combine(dir, "system.json"));
        SaveStore.FlushSystem(true);
    }

    [Fact]
    public void CorruptSlotFallsBackToBackup()
    {
        var dir = StartGame();
        // No thumbnail is passed. The second write leaves "good" in the backup.
        SaveStore.WriteGameSlot(2, Save("good"));
        SaveStore.WriteGameSlot(2, Save("newer"));
        // Text that does not parse replaces the main file, so the read has to come from
        // save_2.json.bak.
        File.WriteAllText(Path.Combine(dir, "save_2.json"), "not json");
        SaveStore.RefreshSlot(2);
        Assert.Equal("good", SaveStore.ReadGameSlot(2).label);
    }
}
