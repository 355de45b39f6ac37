namespace Agilent.SA.InstInterfaces
{
    public interface IPresentation
    {
        UiType CurrentPresentation { get; }
    }
}
