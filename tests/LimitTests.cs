/*
 * Checks the limits on placing portals. A per-account limit comes from PortalLimits.yml or from
 * config, a world-wide limit comes from config, and admins are never refused. Restart stops the
 * world, writes or deletes the limits file, and starts the world again so the file is read at
 * start. Mine reads the published (count, limit) pair for the local account. The tests cover an
 * edit to the file being picked up only after a quiet spell, and malformed lines being logged
 * while config fills in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

namespace VikingsPortals.Tests
{
    public class LimitTests : WorldTest
    {
        private static readonly string Yml = Path.Combine(ConfigPath, "VikingsPortals", "PortalLimits.yml");
        private const string Me = World.LocalSteamId;

        public override void Dispose()
        {
            // The world is stopped first, then the file is emptied, so the next test starts with
            // no limits from the file.
            base.Dispose();
            File.WriteAllText(Yml, "");
        }

        // The file is read when the world starts, so it is written with the world down.
        private void Restart(string yml = null)
        {
            World.Stop();
            if (yml == null) File.Delete(Yml);
            else File.WriteAllText(Yml, yml);
            Player = World.Start();
        }

        /// <summary>
        /// (-1, -1) means the local account has no entry in the published text.
        /// </summary>
        private static (int count, int limit) Mine => LimitSync.Read(LimitServer.Published.Value).TryGetValue(LocalId, out var v) ? v : (-1, -1);

        private void Refused(string message)
        {
            // The test place is at (90, 90), away from the portals each test places, and a refused
            // placement returns null.
            Assert.Null(Place(90f, 90f));
            Assert.Equal(message, LastMessage);
        }

        [Fact]
        public void AccountLimitFromFile_CountsPendingAndRefuses()
        {
            Set(VikingsPortalsPlugin.LimitPerAccount, 5);
            // The file's limit of 2 takes precedence over the config's 5.
            Restart(Me + ": 2");
            Assert.NotNull(Place(0f, 0f));
            // Same published text again: only the reset at start/stop drops the pending placement.
            Restart(Me + ": 2");
            Assert.NotNull(Place(0f, 0f));
            // After the second restart, only the portals placed from here on are counted, as the
            // count of 2 below shows.
            Assert.NotNull(Place(10f, 0f));
            Refused("You may place only 2 portals");
            Assert.Equal(2, PortalRegistry.Count);
            // A wall is not a portal, so neither limit applies to it.
            Assert.NotNull(World.Place<Piece>(Player, "wood_wall", new Vector3(20f, 0f, 0f)));
            Steps(5.1f);
            // After about five seconds of frames, the published pair shows 2 placed portals
            // against a limit of 2.
            Assert.Equal((2, 2), Mine);
            Refused("You may place only 2 portals");
        }

        [Fact]
        public void WorldLimit_RefusesAnyAccount()
        {
            Set(VikingsPortalsPlugin.LimitWorld, 2);
            Assert.NotNull(Place(0f, 0f));
            Assert.NotNull(Place(10f, 0f));
            // The world limit refuses the third portal whatever the account.
            Refused("This world holds the most portals it may have");
            Assert.Equal(2, PortalRegistry.Count);
            Assert.NotNull(World.Place<Piece>(Player, "wood_wall", new Vector3(20f, 0f, 0f)));
        }

        [Fact]
        public void Admin_IsNeverRefused()
        {
            Set(VikingsPortalsPlugin.LimitWorld, 1);
            Set(VikingsPortalsPlugin.LimitPerAccount, 1);
            Admin();
            // As admin, three portals go down despite both limits being 1.
            for (int i = 0; i < 3; i++) Assert.NotNull(Place(10f * i, 0f));
            ZNet.instance.m_adminList.Clear();
            // With both limits exceeded, the world limit's message is the one shown.
            Refused("This world holds the most portals it may have");
        }

        [Fact]
        public void FileCreatedEmpty_EditReadAfterQuiet_ZeroIsNoLimit()
        {
            Set(VikingsPortalsPlugin.LimitPerAccount, 1);
            Restart();
            // Starting with no file creates an empty one, so the config limit of 1 applies.
            Assert.Equal("", File.ReadAllText(Yml));
            Assert.NotNull(Place(0f, 0f));
            Refused("You may place only 1 portals");
            var quiet = Stopwatch.StartNew();
            File.WriteAllText(Yml, Me + ": 0");
            // The test polls up to 60 times at 50 ms, about 3 seconds in all, until the new limit
            // is published. The Stopwatch then shows that the change was picked up only after at
            // least 0.75 seconds without further writes.
            for (int i = 0; i < 60 && Mine.limit != 0; i++)
            {
                Thread.Sleep(50);
                Frame.Step();
            }
            Assert.Equal((1, 0), Mine);
            Assert.True(quiet.Elapsed.TotalSeconds >= 0.75);
            // A limit of 0 means no limit, so further portals are allowed.
            Assert.NotNull(Place(10f, 0f));
            Assert.NotNull(Place(20f, 0f));
        }

        [Fact]
        public void MalformedFile_WarnsAndFallsBack_RepublishesUntilShutdown()
        {
            Set(VikingsPortalsPlugin.LimitPerAccount, 1);
            var log = new StringWriter();
            TextWriter stdout = Console.Out;
            // Console output is captured to check the warnings and restored in finally, even if
            // the restart throws.
            Console.SetOut(log);
            try { Restart("abc: 3\n" + Me + ": x\n"); }
            finally { Console.SetOut(stdout); }
            // Each bad line is logged and skipped: "abc" is not a valid Steam ID and "x" is not a
            // number. The config limit of 1 then applies.
            Assert.Contains("Invalid Steam ID in PortalLimits.yml: abc", log.ToString());
            Assert.Contains("Invalid limit for " + Me + " in PortalLimits.yml: x", log.ToString());
            Assert.NotNull(Place(0f, 0f));
            Refused("You may place only 1 portals");
            Set(VikingsPortalsPlugin.LimitPerAccount, 4);
            // A config change while the world runs is published at once. After World.Stop, a
            // further change leaves the published pair at (1, 4).
            Assert.Equal((1, 4), Mine);
            World.Stop();
            Set(VikingsPortalsPlugin.LimitPerAccount, 6);
            Assert.Equal((1, 4), Mine);
        }
    }
}
