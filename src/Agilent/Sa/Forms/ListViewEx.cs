using System.ComponentModel;
using System.Windows.Forms;

namespace Agilent.SA.Forms
{
	/// <summary>
	/// A ListView that carries a title and a header text for its host, and can stretch its last
	/// column so that the columns fill the visible width (FitToPage). A check change that an
	/// ItemCheck handler refuses (by setting NewValue) is always refused.
	/// </summary>
	public class ListViewEx : ListView
	{
		private bool _fitToPage;
		private int _checkIndex = -1;
		private CheckState _checkAnswer;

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

		protected override void OnItemCheck(ItemCheckEventArgs ice)
		{
			base.OnItemCheck(ice);
			_checkIndex = ice.Index;
			_checkAnswer = ice.NewValue;
		}

		/// <summary>
		/// Mono's ListView applies the requested check state whatever the ItemCheck handlers answered;
		/// such a change is undone here instead of being reported.
		/// </summary>
		protected override void OnItemChecked(ItemCheckedEventArgs e)
		{
			if (_checkIndex == e.Item.Index && e.Item.Checked != (_checkAnswer == CheckState.Checked))
			{
				_checkIndex = -1;
				e.Item.Checked = _checkAnswer == CheckState.Checked;
				return;
			}
			base.OnItemChecked(e);
		}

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
