namespace Dravidor.ObjectSystem
{
    public interface ISystematicCommandTarget
    {
    }
}
