/*
 * Two immutable records bundle roster inputs. ShogunateEditionRosterData holds a name prefix, tab
 * and row lists, and PyDict regions and troops, with optional trait sets and sashimono. The
 * internal ShogunateEditionTroops holds two EtElement lists, string-and-byte-array tab pairs and
 * several raw byte arrays, three of them optional. Each record is written out with private
 * readonly fields, init accessors and a Deconstruct whose out parameters follow the constructor's
 * order. As a result, constructors, object initializers, with expressions and positional
 * deconstruction all reach the same fields.
 */
using JalleDex.Ck3;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// A with expression copies only the references, so a copy made from this record shares its lists
/// and PyDict instances with the source.
/// </summary>
public sealed record ShogunateEditionRosterData
{
    private readonly string prefix;
    private readonly IReadOnlyList<ShogunateEditionRosterTab> tabs;
    private readonly PyDict regions;
    private readonly IReadOnlyList<ShogunateEditionRow> rows;
    private readonly IReadOnlyList<PyDict> troops;
    private readonly IReadOnlyList<string> shokuhoIds;
    /// <summary>
    /// TraitSets and Sashimono are the only nullable members. A caller that omits them gets null
    /// rather than an empty collection, so readers must check before using them.
    /// </summary>
    private readonly IReadOnlyList<PyDict>? traitSets;
    private readonly PyDict? sashimono;

    /// <summary>
    /// Parameters are named exactly like the properties and are assigned straight to the fields
    /// without any null checks.
    /// </summary>
    public ShogunateEditionRosterData(string Prefix, IReadOnlyList<ShogunateEditionRosterTab> Tabs, PyDict Regions, IReadOnlyList<ShogunateEditionRow> Rows, IReadOnlyList<PyDict> Troops, IReadOnlyList<string> ShokuhoIds, IReadOnlyList<PyDict>? TraitSets = null, PyDict? Sashimono = null)
    {
        prefix = Prefix;
        tabs = Tabs;
        regions = Regions;
        rows = Rows;
        troops = Troops;
        shokuhoIds = ShokuhoIds;
        traitSets = TraitSets;
        sashimono = Sashimono;
    }

    public string Prefix {
        get {
            return prefix;
        }

        // init lets an object initializer or with expression replace the value after construction.
        // Every property below follows the same pattern.
        init {
            prefix = value;
        }
    }

    public IReadOnlyList<ShogunateEditionRosterTab> Tabs {
        get {
            return tabs;
        }

        init {
            tabs = value;
        }
    }

    public PyDict Regions {
        get {
            return regions;
        }

        init {
            regions = value;
        }
    }

    public IReadOnlyList<ShogunateEditionRow> Rows {
        get {
            return rows;
        }

        init {
            rows = value;
        }
    }

    public IReadOnlyList<PyDict> Troops {
        get {
            return troops;
        }

        init {
            troops = value;
        }
    }

    public IReadOnlyList<string> ShokuhoIds {
        get {
            return shokuhoIds;
        }

        init {
            shokuhoIds = value;
        }
    }

    public IReadOnlyList<PyDict>? TraitSets {
        get {
            return traitSets;
        }

        init {
            traitSets = value;
        }
    }

    public PyDict? Sashimono {
        get {
            return sashimono;
        }

        init {
            sashimono = value;
        }
    }

    /// <summary>
    /// The out parameters follow the constructor order. For example, var (p, t, r, rows, tr, ids,
    /// ts, s) = data unpacks all eight values, including the nullable pair.
    /// </summary>
    public void Deconstruct(out string Prefix, out IReadOnlyList<ShogunateEditionRosterTab> Tabs, out PyDict Regions, out IReadOnlyList<ShogunateEditionRow> Rows, out IReadOnlyList<PyDict> Troops, out IReadOnlyList<string> ShokuhoIds, out IReadOnlyList<PyDict>? TraitSets, out PyDict? Sashimono)
    {
        Prefix = this.Prefix;
        Tabs = this.Tabs;
        Regions = this.Regions;
        Rows = this.Rows;
        Troops = this.Troops;
        ShokuhoIds = this.ShokuhoIds;
        TraitSets = this.TraitSets;
        Sashimono = this.Sashimono;
    }
}

/// <summary>
/// The synthesized record equality compares each field with its type's own Equals. Byte arrays
/// therefore match only when they are the same array instance, not merely equal in content.
/// </summary>
internal sealed record ShogunateEditionTroops
{
    private readonly IReadOnlyList<EtElement> items;
    private readonly IReadOnlyList<EtElement> troops;
    /// <summary>
    /// Each entry pairs a string with its own byte array, and nothing here enforces that the
    /// strings are unique.
    /// </summary>
    private readonly IReadOnlyList<(string, byte[])> tabs;
    /// <summary>
    /// TabList and Regions are required arrays, while Clans, Traits and Sashimono may be null.
    /// </summary>
    private readonly byte[] tabList;
    private readonly byte[] regions;
    private readonly byte[]? clans;
    private readonly byte[]? traits;
    private readonly byte[]? sashimono;

    /// <summary>
    /// Arrays and lists are stored by reference. Later changes a caller makes to a passed byte[]
    /// therefore show through these properties.
    /// </summary>
    public ShogunateEditionTroops(IReadOnlyList<EtElement> Items, IReadOnlyList<EtElement> Troops, IReadOnlyList<(string, byte[])> Tabs, byte[] TabList, byte[] Regions, byte[]? Clans = null, byte[]? Traits = null, byte[]? Sashimono = null)
    {
        items = Items;
        troops = Troops;
        tabs = Tabs;
        tabList = TabList;
        regions = Regions;
        clans = Clans;
        traits = Traits;
        sashimono = Sashimono;
    }

    public IReadOnlyList<EtElement> Items {
        get {
            return items;
        }

        init {
            items = value;
        }
    }

    public IReadOnlyList<EtElement> Troops {
        get {
            return troops;
        }

        init {
            troops = value;
        }
    }

    public IReadOnlyList<(string, byte[])> Tabs {
        get {
            return tabs;
        }

        init {
            tabs = value;
        }
    }

    public byte[] TabList {
        get {
            return tabList;
        }

        init {
            tabList = value;
        }
    }

    public byte[] Regions {
        get {
            return regions;
        }

        init {
            regions = value;
        }
    }

    public byte[]? Clans {
        get {
            return clans;
        }

        init {
            clans = value;
        }
    }

    public byte[]? Traits {
        get {
            return traits;
        }

        init {
            traits = value;
        }
    }

    public byte[]? Sashimono {
        get {
            return sashimono;
        }

        init {
            sashimono = value;
        }
    }

    /// <summary>
    /// The out order matches the constructor, so positional patterns line up with construction
    /// arguments one for one.
    /// </summary>
    public void Deconstruct(out IReadOnlyList<EtElement> Items, out IReadOnlyList<EtElement> Troops, out IReadOnlyList<(string, byte[])> Tabs, out byte[] TabList, out byte[] Regions, out byte[]? Clans, out byte[]? Traits, out byte[]? Sashimono)
    {
        Items = this.Items;
        Troops = this.Troops;
        Tabs = this.Tabs;
        TabList = this.TabList;
        Regions = this.Regions;
        Clans = this.Clans;
        Traits = this.Traits;
        Sashimono = this.Sashimono;
    }
}
