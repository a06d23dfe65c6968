using System;
using System.Diagnostics;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3
{
    /// <summary>
    /// The tables under one CK3 install, read once.
    /// </summary>
    public sealed class Ck3DataTables
    {
        /// <summary>
        /// No install: every table is null.
        /// </summary>
        public static readonly Ck3DataTables None = new(
            types: null!, unitNames: null!, styler: Ck3PersonStyler.Bare, terrain: null, geography: null,
            titles: null, regions: null, governments: null, faiths: null,
            mapSnow: null, mapSnowProblem: "no CK3 install", loadedIn: TimeSpan.Zero, files: null);

        /// <summary>
        /// This constructor is private, so instances come only from None, Load and
        /// WithHeraldryFiles. WithHeraldryFiles passes its arguments by position, so it must keep
        /// this parameter order. HeraldryFiles is not a parameter and stays null unless a caller
        /// sets it through WithHeraldryFiles.
        /// </summary>
        private Ck3DataTables(Ck3MenAtArmsTypes types, Ck3Names unitNames, Ck3PersonStyler styler,
            Ck3ProvinceTerrain? terrain, Ck3Titles? titles, Ck3Regions? regions, Ck3ProvinceGeography? geography,
            Ck3Governments? governments, Ck3Faiths? faiths, Ck3MapSnowGround? mapSnow, string mapSnowProblem,
            TimeSpan loadedIn, Ck3Files? files)
        {
            Files = files;
            Types = types;
            UnitNames = unitNames;
            Styler = styler;
            Terrain = terrain;
            Titles = titles;
            Regions = regions;
            Geography = geography;
            Governments = governments;
            Faiths = faiths;
            MapSnow = mapSnow;
            MapSnowProblem = mapSnowProblem;
            LoadedIn = loadedIn;
        }

        /// <summary>
        /// On None, Types and UnitNames hold null through null!, even though their types say
        /// non-null, so callers have to tell None apart first.
        /// </summary>
        public Ck3MenAtArmsTypes Types { get; }
        public Ck3Names UnitNames { get; }
        public Ck3PersonStyler Styler { get; }
        public Ck3ProvinceTerrain? Terrain { get; }
        public Ck3Titles? Titles { get; }
        public Ck3Regions? Regions { get; }
        public Ck3ProvinceGeography? Geography { get; }
        public Ck3Governments? Governments { get; }
        public Ck3Faiths? Faiths { get; }
        public Ck3MapSnowGround? MapSnow { get; }
        /// <summary>
        /// This holds the message that Ck3MapSnowGround.Load gave back beside MapSnow; on None it
        /// is "no CK3 install".
        /// </summary>
        public string MapSnowProblem { get; }
        /// <summary>
        /// This is the time all ten loads in Load took together, and zero on None; copies made by
        /// WithHeraldryFiles keep the original figure.
        /// </summary>
        public TimeSpan LoadedIn { get; }

        /// <summary>
        /// What these tables were read from. Null only for <see cref="None"/>.
        /// </summary>
        public Ck3Files? Files { get; }

        /// <summary>
        /// The files heraldry is drawn from, when set through <see cref="WithHeraldryFiles"/>.
        /// </summary>
        public Ck3Files? HeraldryFiles { get; private set; }

        /// <summary>A copy of these tables drawing heraldry from <paramref name="files"/>.</summary>
        public Ck3DataTables WithHeraldryFiles(Ck3Files files)
            => new(Types, UnitNames, Styler, Terrain, Titles, Regions, Geography, Governments, Faiths, MapSnow,
                MapSnowProblem, LoadedIn, Files) { HeraldryFiles = files };

        /// <summary>
        /// The tables beside <paramref name="files"/>. Null files give <see cref="None"/>.
        /// </summary>
        public static Ck3DataTables Load(Ck3Files? files)
        {
            // A null install returns the shared None instance without starting the clock.
            if (files == null) return None;
            var clock = Stopwatch.StartNew();
            var types = Ck3MenAtArmsTypes.Load(files);
            // Unit names are read after the men-at-arms types because they take the types' keys,
            // or null when the types came back null.
            var unitNames = Ck3Names.LoadUnitNames(files, types == null ? null : types.Keys);
            var styler = Ck3PersonStyler.Load(files);
            var terrain = Ck3ProvinceTerrain.Load(files);
            var titles = Ck3Titles.Load(files);
            var regions = Ck3Regions.Load(files);
            var geography = Ck3ProvinceGeography.Load(files);
            var governments = Ck3Governments.Load(files);
            var faiths = Ck3Faiths.Load(files);
            // The map-snow loader gives its problem text back through an out parameter, and that
            // text is kept beside the table.
            var mapSnow = Ck3MapSnowGround.Load(files, out var mapSnowProblem);
            clock.Stop();
            return new Ck3DataTables(types, unitNames, styler, terrain, titles, regions, geography, governments, faiths,
                mapSnow, mapSnowProblem, clock.Elapsed, files);
        }
    }
}
