using JalleDex.Core.Engine;

namespace JalleDex.Host;

// What a Bannerlord start asks of the native engine, narrowed to what this engine's build was reviewed for.
// With no digest (the DLL could not be read) nothing is dropped: the check as the DLL loads decides.
internal sealed record NativeStart(int Capacity, bool InputBridge, bool ShaderCacheRepair,
    bool CapacityDropped, bool InputBridgeDropped, bool ShaderCacheRepairDropped, bool ShaderCacheRepairNotNeeded)
{
    internal static NativeStart For(string? sha256, int capacity, bool inputBridge, bool shaderCacheRepair)
    {
        if (sha256 is null) return new(capacity, inputBridge, shaderCacheRepair, false, false, false, false);
        var engine = BannerlordEngine.For(sha256);
        bool keepCapacity = capacity > BannerlordCapacityPlan.StockCapacity && engine is not null;
        bool keepBridge = inputBridge && keepCapacity && engine!.HasInputBridge;
        bool notNeeded = shaderCacheRepair && engine is { NeedsShaderCacheRepair: false };
        bool keepRepair = shaderCacheRepair && engine is { NeedsShaderCacheRepair: true };
        return new(keepCapacity ? capacity : Math.Min(capacity, BannerlordCapacityPlan.StockCapacity), keepBridge, keepRepair,
            capacity > BannerlordCapacityPlan.StockCapacity && !keepCapacity,
            inputBridge && !keepBridge,
            shaderCacheRepair && !keepRepair && !notNeeded,
            notNeeded);
    }
}
