/*
 * Tracks a battle's presentation from loading through deployment, intro and address to release,
 * derived from six flags where later stages override earlier ones. The setters only raise flags,
 * except intro, which can be turned off.
 */
namespace JalleDex.Core.Battlefield;

public sealed class BattlePresentationPolicy
{
    private bool _openingReady;
    private bool _intro;
    private bool _nativeReady;
    private bool _address;
    private bool _releasing;
    private bool _released;

    /// <summary>
    /// Released beats releasing, which beats address, then intro. Otherwise a missing opening means
    /// Loading, and native readiness picks Ready over Deployment.
    /// </summary>
    public BattlePresentationPhase Phase =>
        _released ? BattlePresentationPhase.Released :
        _releasing ? BattlePresentationPhase.Releasing :
        _address ? BattlePresentationPhase.Address :
        _intro ? BattlePresentationPhase.Intro :
        !_openingReady ? BattlePresentationPhase.Loading :
        _nativeReady ? BattlePresentationPhase.Ready :
        BattlePresentationPhase.Deployment;

    public bool OpeningReady => _openingReady;
    public bool NativeReady => _nativeReady;
    public bool HoldsAll =>
        Phase != BattlePresentationPhase.Deployment &&
        Phase != BattlePresentationPhase.Released;

    public void DeploymentReady() => _openingReady = true;
    public void SetIntroActive(bool active) => _intro = active;
    public void NativeReadyCompleted() => _nativeReady = true;
    public void BeginAddress() => _address = true;

    public bool AllowsAddressAnimation(bool active, bool completing) =>
        Phase == BattlePresentationPhase.Address && active && !completing;

    public bool TryPrepareRelease(bool addressActive, bool addressCompleting)
    {
        // Refuses once released, or while an address is active and not yet completing.
        if (_released || (addressActive && !addressCompleting)) return false;
        _releasing = true;
        return true;
    }

    public void Release() => _released = true;

    /// <summary>
    /// Deployment holds only unfriendly agents, the address frees pacing agents, and native setup
    /// is never held.
    /// </summary>
    public bool HoldsAgent(bool friendly,
        bool pacing = false, bool nativeSetup = false) =>
        !nativeSetup && Phase != BattlePresentationPhase.Released &&
        (Phase == BattlePresentationPhase.Deployment
            ? !friendly
            : Phase != BattlePresentationPhase.Address || !pacing);
}
