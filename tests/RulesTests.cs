/*
 * Unit-tests the plugin's pure rule classes, with no world running: access and edit checks, mode
 * parsing and cycling, limit tables and their sync text, favourite lists, colour strings, PNG
 * decoding, Steam id extraction and revision tracking. Boolean results are packed by Is into a
 * string of 0s and 1s so that one assertion covers a whole table of cases. The delegate B throws
 * when called, so passing it proves that a rule decided without consulting that check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;
using static VikingsPortals.PortalMode;
using static VikingsPortals.AccessRules;
using static VikingsPortals.ModeRules;
using static VikingsPortals.LimitTable;

namespace VikingsPortals.Tests;

public class RulesTests
{
    /// <summary>
    /// T and F are fixed answers for the group and guild checks; B fails the test if it is ever
    /// called.
    /// </summary>
    private static bool T() => true;
    private static bool F() => false;
    private static bool B() => throw new InvalidOperationException();
    private static PortalFacts P(PortalMode m, string owner = "Steam_1") => new PortalFacts(m, owner);
    private static readonly ViewerFacts Own = new("Steam_1", false), Oth = new("Steam_2", false), Adm = new("Steam_3", true), Non = new("", false);
    /// <summary>
    /// None is an empty allowed-mode list; PG allows Public and Guild.
    /// </summary>
    private static readonly PortalMode[] None = { }, PG = { Public, Guild };

    /// <summary>
    /// For example, results true, false, true become "101".
    /// </summary>
    private static void Is(string expected, params bool[] got) => Assert.Equal(expected, string.Concat(got.Select(b => b ? 1 : 0)));

    [Fact]
    public void Access_OwnerAdminModeAndFlags()
    {
        // "1110010": owner, admin and public use pass without any callback; an ownerless portal is
        // not used by a viewer with an empty id; Group asks the first delegate (T gives 1) and
        // Guild the second (F gives 0).
        Is("1110010", CanUse(P(Private), Own, B, B), CanUse(P(Admin), Adm, B, B), CanUse(P(Public), Oth, B, B),
            CanUse(P(Private), Oth, B, B), CanUse(P(Private, ""), Non, B, B), CanUse(P(Group), Oth, T, B), CanUse(P(Guild), Oth, B, F));
        // "101100101": the owner edits with every flag false; a viewer with no id is refused even
        // with all flags and checks true; an admin is allowed with the first flag true and refused
        // with only the others set; Group needs the second flag with the first delegate and Guild
        // the third flag with the second delegate.
        Is("101100101", CanEdit(P(Public, ""), Adm, false, true, true, B, B), CanEdit(P(Public, ""), Non, true, true, true, T, T),
            CanEdit(P(Private), Own, false, false, false, B, B), CanEdit(P(Private), Adm, true, false, false, B, B),
            CanEdit(P(Private), Adm, false, true, true, B, B),
            CanEdit(P(Group), Oth, false, false, true, B, T), CanEdit(P(Group), Oth, false, true, false, T, B),
            CanEdit(P(Guild), Oth, false, true, false, T, B), CanEdit(P(Guild), Oth, false, false, true, B, T));
        // Owner and admin may change the mode, even on an ownerless portal for the admin; a
        // stranger may not.
        Is("110", CanChangeMode(P(Private), Own), CanChangeMode(P(Private, ""), Adm), CanChangeMode(P(Public), Oth));
    }

    [Fact]
    public void Modes_ParseCycleAndInitial()
    {
        // Parsing trims and ignores case.
        Assert.True(TryParse(" GUILD ", out var m) && m == Guild);
        Assert.False(TryParse("bogus", out m));
        // A failed parse still sets the out value, to Private.
        Assert.Equal(Private, m);
        // Unknown and empty entries are dropped, and duplicates keep only their first place.
        Assert.Equal(PG, ParseList("public, Guild ,bogus,,public"));
        // Next wraps round the list (Guild goes back to Public), skips Group when the second flag
        // is false and Guild when the third is false, so Public stays Public; with an empty list,
        // Private goes to Group when the first flag is set and Guild stays Guild without it.
        Assert.Equal(new[] { Guild, Public, Guild, Public, Group, Guild }, new[] { Next(Public, PG, false, true, true),
            Next(Guild, PG, false, true, true), Next(Public, new[] { Public, Group, Guild }, false, false, true),
            Next(Public, PG, false, true, false), Next(Private, None, true, true, true), Next(Guild, None, false, true, true) });
        // Initial keeps an allowed default, falls back to Public when Private is not in the list
        // even though Guild comes first, and gives Private for an empty list.
        Assert.Equal(new[] { Guild, Public, Private }, new[] { Initial(Guild, PG, false, true, true),
            Initial(Private, new[] { Guild, Public }, false, true, true), Initial(Guild, None, false, true, true) });
    }

    [Fact]
    public void Limits_ParseLookupAndPlace()
    {
        var w = new List<string>();
        // Of eight lines, 111:5, the quoted '222':0 and 666:2 are kept; a non-numeric key, a
        // non-integer value, a negative value, the repeat of 111 and the nested map each add one
        // warning, five in all.
        var t = Parse("111: 5\n'222': 0\nabc: 3\n333: x\n444: -1\n111: 9\n555: {a: [1]}\n666: 2\n", w);
        Assert.Equal(new Dictionary<string, int> { ["111"] = 5, ["222"] = 0, ["666"] = 2 }, t);
        Assert.Equal(5, w.Count);
        // A document that is not a key-value map, or fails to parse, gives an empty table with a
        // single warning.
        foreach (string bad in new[] { "- 1\n", "111: 5\n222: [1, 2\n" })
        {
            w.Clear();
            Assert.Empty(Parse(bad, w));
            Assert.Single(w);
        }

        // Only the number after "Steam_" is looked up: 111 finds 5, 9 is missing and gets the
        // default 2, and an Xbox id with the same number also gets 2.
        Assert.Equal(new[] { 5, 2, 2 }, new[] { "Steam_111", "Steam_9", "Xbox_111" }.Select(id => LimitFor(id, 2, t)));
        // CanPlace refuses at the limit (3 of 3), allows below it, treats a limit of 0 as
        // unlimited and lets the flag override a full limit.
        Is("0111", LimitRules.CanPlace(3, 3, false), LimitRules.CanPlace(2, 3, false), LimitRules.CanPlace(9, 0, false), LimitRules.CanPlace(3, 3, true));
    }

    [Fact]
    public void LimitSync_RoundTripsEscapedKeys_RefusesAnyBadLine()
    {
        // The key holds the separator, a newline and a percent sign, the characters the escaping
        // must survive.
        var data = new Dictionary<string, (int, int)> { ["a|b\nc%"] = (1, 2), ["Steam_9"] = (0, -1) };
        Assert.Equal(data, LimitSync.Read(LimitSync.Write(data)));
        // One malformed line (too few fields, a non-number, an empty key) empties the whole
        // result, even with a good line before it.
        foreach (string bad in new[] { "x|1", "x|a|2", "|1|2" })
            Assert.Empty(LimitSync.Read("ok|1|2\n" + bad));
    }

    [Fact]
    public void Favorites_NormaliseKeyAndOrder()
    {
        // Entries are trimmed and blanks dropped, and matching is case-sensitive, so "A" and "a"
        // stay apart.
        Assert.True(FavoriteList.Read(" b ; a;;b; ;A").SetEquals(new[] { "A", "a", "b" }));
        // Writing trims, drops null and empty, removes duplicates and sorts ordinally, putting "B"
        // before "a".
        Assert.Equal("B;a;b", FavoriteList.Write(new[] { "b", " a ", "", null, "a", "B" }));
        // One decimal per axis, and -0.04 comes out as "0.0", not "-0.0".
        Assert.Equal("12.3,0.0,7.3", FavoriteList.Key(new Vector3(12.34f, -0.04f, 7.25f)));
        // Only entries passing the predicate are kept ("gamma" is cut), sorted with null first and
        // then ordinally.
        Assert.Equal(new[] { null, "Alpha", "alpha", "beta" },
            FavoriteList.Favorites(new[] { "beta", "gamma", "alpha", null, "Alpha" }, s => s, s => s != "gamma"));
    }

    [Fact]
    public void ModeColors_ParseOrFallback()
    {
        var fb = new Color(0.1f, 0.2f, 0.3f, 0.4f);
        // Surrounding space and a leading # are accepted; six digits give an opaque colour.
        Assert.Equal(new Color(61 / 255f, 165 / 255f, 1f), ModeColors.Parse(" #3DA5FF", fb));
        // With eight digits the last pair is alpha.
        Assert.Equal(new Color(1 / 15f, 2 / 15f, 0f, 0x44 / 255f), ModeColors.Parse("11220044", fb));
        // Null, a five-digit string and non-hex digits all return the fallback unchanged.
        foreach (string bad in new[] { null, "#12345", "#GG0000" })
            Assert.Equal(fb, ModeColors.Parse(bad, fb));
    }

    [Fact]
    public void Png_DecodesIconAndFilteredRgb_RefusesBroken()
    {
        var icon = new MemoryStream();
        // The plugin's embedded pin icon is a real PNG for the decoder to read.
        typeof(VikingsPortalsPlugin).Assembly.GetManifestResourceStream("VikingsPortals.icons.portal_pin.png").CopyTo(icon);
        byte[] png = icon.ToArray();
        Assert.True(PngImage.TryDecode(png, out int w, out int h, out var px));
        Assert.Equal((32, 32, 1024), (w, h, px.Length));
        Assert.All(px, p => Assert.Equal(0, p.a));
        // Cutting bytes off the end must make decoding fail, not give a partial image.
        Assert.False(PngImage.TryDecode(png[..^20], out _, out _, out _));

        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            z.Write(new byte[] { 1, 200, 20, 30, 246, 5, 0, 4, 5, 246, 2, 11, 12, 10 });
        // Keeps the icon's signature and header chunk and its tail, and splices in a new IDAT
        // chunk whose length is reversed to the big-endian order PNG uses.
        byte[] d = raw.ToArray(), file = png[..33].Concat(BitConverter.GetBytes(d.Length).Reverse()).Concat("IDAT"u8.ToArray())
            .Concat(d).Concat(png[^16..]).ToArray();
        file[19] = file[23] = file[25] = 2; // the icon's header as 2x2 RGB
        Assert.True(PngImage.TryDecode(file, out w, out h, out px));
        Assert.Equal((2, 2), (w, h));
        // RGB images with no alpha channel decode with alpha 255.
        Assert.Equal(new[] { (205, 10, 32, 255), (201, 22, 42, 255), (200, 20, 30, 255), (190, 25, 30, 255) },
            px.Select(p => ((int)p.r, (int)p.g, (int)p.b, (int)p.a)));
    }

    [Fact]
    public void Identity_SteamNumber() => Assert.Equal(new[] { "7656", "7656", null, null, null, null },
        new[] { "Steam_7656", "7656", null, "Steam_", "Xbox_1", "Steam_12a" }.Select(Identity.SteamNumber));

    [Fact]
    public void RevisionTracker_ChangedPruneRemove()
    {
        var t = new RevisionTracker<int>();
        // "10111": the first sighting counts as changed, an identical repeat does not, and a
        // change in either number counts again.
        Is("10111", t.Changed(1, 5, 1), t.Changed(1, 5, 1), t.Changed(1, 6, 1), t.Changed(1, 6, 2), t.Changed(2, 1, 1));
        // Prune forgets every key not listed, so key 1 then reads as new while key 2 stays
        // unchanged.
        t.Prune(new[] { 2 });
        Is("10", t.Changed(1, 6, 2), t.Changed(2, 1, 1));
        // Remove forgets a single key, so its next sighting counts as changed.
        t.Remove(2);
        Is("1", t.Changed(2, 1, 1));
    }
}
