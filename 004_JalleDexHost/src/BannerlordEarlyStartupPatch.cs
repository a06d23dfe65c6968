using System.Xml.Linq;
using JalleDex.Core.Engine;
using JalleDex.Orchestration.Engine.Shaders;

namespace JalleDex.Host;

// The edits made to TaleWorlds.Native.dll as it loads, before any of its code has run: the agent capacity
// (storage, renderer guards and animation page) and the shader-cache allocation repair. Each edit is made
// only over the exact bytes the reviewed build has there.
internal static class BannerlordEarlyStartupPatch
{
    const int Page = 0x1000, Granularity = 0x10000;

    internal static bool NeedsStoppedLoader(int capacity, bool shaderCacheRepair) =>
        capacity > BannerlordCapacityPlan.StockCapacity || shaderCacheRepair;

    // The repair is needed once a module that brings its own shader cache is loaded.
    internal static bool NeedsShaderCacheRepair(IEnumerable<string> moduleIds, IReadOnlyCollection<string> withAShaderCache) =>
        moduleIds.Any(id => withAShaderCache.Contains(id, StringComparer.OrdinalIgnoreCase));

    // The modules, in Modules and in the Steam libraries' workshop, that carry a compressed shader cache.
    internal static IReadOnlyCollection<string> ModulesWithAShaderCache(string bannerlordRoot, IEnumerable<string> steamLibraries)
    {
        var folders = new List<string>();
        void Add(string parent) { if (Directory.Exists(parent)) folders.AddRange(Directory.GetDirectories(parent)); }
        Add(Path.Combine(bannerlordRoot, "Modules"));
        foreach (string library in steamLibraries) Add(Path.Combine(library, "steamapps", "workshop", "content", "261550"));
        return folders.Where(folder => File.Exists(GameShaderCache.Sack(folder)))
            .Select(ModuleId).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    static string ModuleId(string folder)
    {
        try
        {
            string file = Path.Combine(folder, "SubModule.xml");
            if (File.Exists(file) && XDocument.Load(file).Root?.Element("Id")?.Attribute("value")?.Value is { Length: > 0 } id) return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException) { }
        return Path.GetFileName(folder);
    }

    internal static void Apply(NativeImageLoad image, int capacity, bool inputBridge, bool shaderCacheRepair)
    {
        var engine = BannerlordEngine.All.FirstOrDefault(candidate => BannerlordCapacityImage.IsStock(candidate, image.ImageBase, image.Read))
            ?? throw new InvalidDataException("TaleWorlds.Native.dll is not an engine build JalleDex's native edits were reviewed against.");
        if (inputBridge && !engine.HasInputBridge)
            throw new InvalidDataException($"{engine} has no reviewed CPU relief.");

        if (capacity > BannerlordCapacityPlan.StockCapacity)
        {
            ulong allocation = (image.ImageBase + (uint)engine.ImageSize + Granularity - 1) & ~(ulong)(Granularity - 1);
            var guards = RendererReservationGuardPlan.For(engine, image.ImageBase, allocation);
            var animation = AnimationSamplingPlan.For(engine, image.ImageBase, allocation);
            image.Allocate(allocation, Granularity);
            image.Write(allocation, guards.Program);
            image.Write(animation.PageAddress, animation.StockPage);
            image.Protect(allocation, guards.Program.Length, executable: true);
            foreach (var edit in BannerlordCapacityImage.Instructions(engine, capacity, guards)) Edit(image, edit);
        }

        if (shaderCacheRepair)
        {
            // The adapter goes in the first free 64 KiB below the image, within a CALL's reach.
            ulong adapter = image.Allocate(null, Page, below: image.ImageBase);
            var plan = ShaderCacheAllocatorPlan.For(image.ImageBase, adapter);
            image.Write(adapter, plan.Program);
            image.Protect(adapter, plan.Program.Length, executable: true);
            Edit(image, plan.Edit);
        }
    }

    static void Edit(NativeImageLoad image, BannerlordCapacityPlan.Edit edit)
    {
        ulong at = image.ImageBase + (uint)edit.Rva;
        if (!image.Read(at, edit.Before.Length).SequenceEqual(edit.Before))
            throw new InvalidDataException($"The engine's code at RVA {edit.Rva:X} is not what {edit.Reason} was made for.");
        image.Write(at, edit.After);
    }
}
