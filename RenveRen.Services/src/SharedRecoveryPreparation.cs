/*
 * Carries the access context, binding, reuse flag and request id for a shared recovery; only this
 * assembly can set them.
 */
using Dalrarel.Access;

namespace RenveRen.Services;

public sealed class SharedRecoveryPreparation
{
    public AccessContext Context { get; internal set; } = null!;
    public string Binding { get; internal set; } = null!;
    public bool Reuse { get; internal set; }
    public string RequestId { get; internal set; } = null!;
}
