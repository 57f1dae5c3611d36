/*
 * Lists conflicts with one checkbox each. Ticking or unticking a checkbox writes straight back to
 * the shown Conflict's IsEnabled, so the list edits the very items it was given.
 */
using System.Collections.Generic;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Common;
using ByMeConfigurator.Droid.Model;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters {
	public class ConflictsItemViewHolder : BaseViewHolder {

		private Conflict currentItem;
		private readonly TextView nameTextView;
		private readonly CheckBox checkbox;


		public ConflictsItemViewHolder(View view) : base(view) {
			checkbox = view.FindViewById<CheckBox>(Resource.Id.checkbox);
			checkbox.Focusable = false;
			checkbox.FocusableInTouchMode = false;
			// The handler writes to whatever item the row shows at the moment of the change.
			checkbox.CheckedChange += (sender, e) => currentItem.IsEnabled = e.IsChecked;
			nameTextView = view.FindViewById<TextView>(Resource.Id.name);
		}

		public void Populate(Conflict item) {
			// currentItem is set before Checked because setting Checked can raise CheckedChange,
			// which must write the value to this item and not to the one shown before.
			currentItem = item;
			checkbox.Checked = item.IsEnabled;
			nameTextView.Text = item.Name;
		}
	}

	public class ConflictsListAdapter : BaseViewHolderArrayAdapter<Conflict, ConflictsItemViewHolder> {

		public ConflictsListAdapter(Context context, IList<Conflict> items) : base(context, Resource.Layout.conflict_list_item, items) {
		}

		protected override ConflictsItemViewHolder CreateViewHolder(View v) {
			return new ConflictsItemViewHolder(v);
		}

		protected override void PopulateViewHolder(ConflictsItemViewHolder viewHolder, Conflict item, int position) {
			viewHolder.Populate(item);
		}
	}
}
