/*
 * Tests the rules for the daily layout. They check that Day and Slot turn at midnight UTC+8 and
 * that Slot wraps into range before launch. They check that UniqueProgress counts only a counter's
 * own markers and that CanRecordArrival needs the steps in order and a position inside the box.
 * They also check how RoomSelection chooses a slot for solo, host and guest play, that
 * MapSnapshot.Install copies only a differing variant, and that TravelProgress is continuous at
 * its joins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace InkTogether.Tests;

public class DailyPolicyTests
{
    /// <summary>
    /// Launch is the instant of slot 0; slots count local days from it.
    /// </summary>
    static readonly DateTimeOffset Launch = new(2026, 10, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void DayAndSlotTurnAtMidnightInUtcPlus8()
    {
        // 15:59:59 UTC is 23:59:59 at UTC+8, so one second later both Day and Slot turn; 5 October
        // local is four days after launch, hence slot 4.
        var before = new DateTimeOffset(2026, 10, 5, 15, 59, 59, TimeSpan.Zero);
        var after = before.AddSeconds(1);
        Assert.Equal("2026-10-05", DailyPolicy.Day(before));
        Assert.Equal("2026-10-06", DailyPolicy.Day(after));
        Assert.Equal(4, DailyPolicy.Slot(before));
        Assert.Equal(5, DailyPolicy.Slot(after));
        // UTC midnight is not a turn.
        Assert.Equal(DailyPolicy.Slot(after), DailyPolicy.Slot(new DateTimeOffset(2026, 10, 6, 0, 0, 0, TimeSpan.Zero)));
        // Variants days after launch wraps back to slot 0.
        Assert.Equal(0, DailyPolicy.Slot(Launch.AddDays(DailyPolicy.Variants)));
    }

    [Fact]
    public void SlotStaysInRangeBeforeLaunch()
    {
        // 12:00 UTC on 30 September is 20:00 at UTC+8, the day before launch, which wraps to 15
        // rather than going negative.
        Assert.Equal(15, DailyPolicy.Slot(new DateTimeOffset(2026, 9, 30, 12, 0, 0, TimeSpan.Zero)));
        for (int d = 1; d < 40; d++)
            Assert.InRange(DailyPolicy.Slot(Launch.AddDays(-d)), 0, 15);
    }

    [Fact]
    public void UniqueProgressCountsEachKnownMarkerOnce()
    {
        // The set mixes real markers with near misses such as camps#1, east_ready, and both
        // step_07 and step_7, so each expected count checks that a counter takes only its own
        // markers and counts each once.
        var on = new HashSet<string> { "camp_0", "camp_2", "east_ready", "camp_9", "camps#1",
            "wind_power", "furnace_hot", "mint", "step_07", "step_7", "step_49", "step_50",
            "beacon_3", "beacon_10", "secret_0", "secret_9" };
        int Count(string counter) => DailyPolicy.UniqueProgress(counter, on.Contains);
        Assert.Equal(3, Count("camps"));
        Assert.Equal(2, Count("facilities"));
        Assert.Equal(1, Count("hearts"));
        Assert.Equal(2, Count("stamps"));
        Assert.Equal(1, Count("beacons"));
        Assert.Equal(2, Count("secrets"));
    }

    [Fact]
    public void CanRecordArrivalChecksOrderIndexAndBox()
    {
        var on = new HashSet<string> { "step_00", "step_01" };
        // pos is the box centre and size its full extent, so the box spans x 8..12, y -1..1 and z
        // -7..-1; (12, 1, -7) sits on a corner and passes, while 12.1 falls outside.
        float[] pos = { 10, 0, -4 }, size = { 4, 2, 6 };
        Assert.True(DailyPolicy.CanRecordArrival(2, on.Contains, 12, 1, -7, pos, size));
        Assert.False(DailyPolicy.CanRecordArrival(2, on.Contains, 12.1f, 1, -7, pos, size));
        // Index 1 is already recorded and index 3 lacks step_02, so both fail even at the box
        // centre.
        Assert.False(DailyPolicy.CanRecordArrival(1, on.Contains, 10, 0, -4, pos, size));
        Assert.False(DailyPolicy.CanRecordArrival(3, on.Contains, 10, 0, -4, pos, size));
        on.Add("step_49"); on.Add("step_48");
        // Even with step_48 and step_49 present, index 50 fails.
        Assert.False(DailyPolicy.CanRecordArrival(50, on.Contains, 10, 0, -4, pos, size));
        // With every key reported present, index 0 counts as already recorded.
        Assert.False(DailyPolicy.CanRecordArrival(0, k => true, 10, 0, -4, pos, size));
    }
}

public class RoomSelectionTests
{
    /// <summary>
    /// Evening is 23:00 on 3 October at UTC+8 (slot 2) and NextDay is 01:00 on 4 October (slot 3),
    /// so the pair straddles a local midnight.
    /// </summary>
    static readonly DateTimeOffset Evening = new(2026, 10, 3, 15, 0, 0, TimeSpan.Zero);
    static readonly DateTimeOffset NextDay = Evening.AddHours(2);

    [Fact]
    public void SoloFollowsTheDay()
    {
        var s = new RoomSelection();
        // A null or empty room name means solo play, which takes the current day's slot.
        Assert.Equal(DailyPolicy.Slot(Evening), s.Resolve(Evening, null, true, null));
        Assert.Equal(DailyPolicy.Slot(NextDay), s.Resolve(NextDay, "", true, null));
    }

    [Fact]
    public void HostKeepsItsSlotUntilReset()
    {
        var s = new RoomSelection();
        Assert.Equal(2, s.Resolve(Evening, "room", true, null));
        Assert.Equal(2, s.Resolve(NextDay, "room", true, null));
        // A different room name drops the held slot and takes the current day's; Reset does the
        // same for the original name.
        Assert.Equal(3, s.Resolve(NextDay, "other", true, null));
        s.Reset();
        Assert.Equal(3, s.Resolve(NextDay, "room", true, null));
    }

    [Fact]
    public void GuestWaitsAndAnAdvertisedSlotWins()
    {
        var s = new RoomSelection();
        // A guest with nothing advertised, or with a slot out of range, gets null and waits.
        Assert.Null(s.Resolve(Evening, "room", false, null));
        Assert.Null(s.Resolve(Evening, "room", false, DailyPolicy.Variants));
        Assert.Equal(9, s.Resolve(Evening, "room", false, 9));
        // An advertised slot beats the day for a host too, and is then kept across midnight when
        // nothing is advertised.
        Assert.Equal(11, s.Resolve(Evening, "room", true, 11));
        Assert.Equal(11, s.Resolve(NextDay, "room", true, null));
    }
}

public class MapSnapshotTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with its contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("ink-snapshot").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void InstallCopiesOnlyWhatDiffers()
    {
        string variant = Path.Combine(dir, "layout03.json"), canonical = Path.Combine(dir, "map.json");
        // A missing variant returns false and leaves canonical absent.
        Assert.False(MapSnapshot.Install(variant, canonical));
        Assert.False(File.Exists(canonical));
        File.WriteAllText(variant, "{\"Revision\":203}");
        File.WriteAllText(canonical, "{\"Revision\":203}");
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Back-dating canonical shows whether Install rewrote it: equal content must leave the
        // timestamp alone.
        File.SetLastWriteTimeUtc(canonical, old);
        Assert.True(MapSnapshot.Install(variant, canonical));
        Assert.Equal(old, File.GetLastWriteTimeUtc(canonical));
        File.WriteAllText(canonical, "{\"Revision\":200}");
        Assert.True(MapSnapshot.Install(variant, canonical));
        Assert.Equal("{\"Revision\":203}", File.ReadAllText(canonical));
        // Only the two files remain, so Install leaves no temporary or backup file behind.
        Assert.Equal(2, Directory.GetFiles(dir).Length);
    }
}

public class ZipTravelTests
{
    [Theory]
    [InlineData(10f, .15f)]
    [InlineData(50f, .05f)]
    public void TravelProgressRunsFromZeroToOneWithoutJumps(float duration, float ease)
    {
        Assert.Equal(0f, CandyZipHandle.TravelProgress(0, duration));
        Assert.Equal(1f, CandyZipHandle.TravelProgress(1, duration));
        // Each row pairs a duration with the fraction where the curve changes piece; across ±1e-4
        // of each join, progress must rise by at most 1e-3 and never fall.
        foreach (float join in new[] { ease, 1 - ease })
            Assert.InRange(CandyZipHandle.TravelProgress(join + 1e-4f, duration)
                - CandyZipHandle.TravelProgress(join - 1e-4f, duration), 0f, 1e-3f);
    }
}
