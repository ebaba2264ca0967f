/*
 * Command target that raises an event when its command status changes.
 */
namespace Dravidor.ObjectSystem
{
    public interface ISystematicCommandTargetWithStatus : ISystematicCommandTarget
    {
        event Notifier<ISystematicCommandTargetWithStatus> CommandStatusChanged;
    }
}
