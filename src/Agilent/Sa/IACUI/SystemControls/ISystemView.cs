namespace Agilent.SA.IACUI.SystemControls
{
	/// <summary>
	/// Marks a control as one of the views of the System menu. Nothing in this program calls a
	/// member through it.
	/// </summary>
	public interface ISystemView
	{
	}
}
