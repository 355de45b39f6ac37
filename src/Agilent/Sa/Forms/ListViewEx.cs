using System.ComponentModel;
using System.Windows.Forms;

namespace Agilent.SA.Forms
{
	/// <summary>
	/// A ListView that carries a title and a header text for its host, and can stretch its last
	/// column so that the columns fill the visible width (FitToPage).
	/// </summary>
	public class ListViewEx : ListView
	{
		private bool _fitToPage;

		[DefaultValue(false)]
		public bool FitToPage
		{
			get { return _fitToPage; }
			set
			{
				_fitToPage = value;
				FitColumns();
			}
		}

		[DefaultValue("")]
		public string Header { get; set; } = string.Empty;

		[DefaultValue("")]
		public string Title { get; set; } = string.Empty;

		protected override void OnResize(System.EventArgs e)
		{
			base.OnResize(e);
			FitColumns();
		}

		private void FitColumns()
		{
			if (!_fitToPage || Columns.Count == 0)
				return;
			int others = 0;
			for (int i = 0; i < Columns.Count - 1; i++)
				others += Columns[i].Width;
			Columns[Columns.Count - 1].Width = System.Math.Max(ClientSize.Width - others, 0);
		}
	}
}
