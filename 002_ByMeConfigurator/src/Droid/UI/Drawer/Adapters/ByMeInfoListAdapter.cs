/*
 * Shows read-only rows of information grouped in sections, each with an optional header and
 * optional buttons. The adapter decides, from a row's position and the previous row's section,
 * whether the row opens a new section, and asks whether that section is editable. The view holder
 * then lays out the label, value, header and buttons. Edit, left and right button clicks are
 * forwarded through the adapter's events with the row's current item.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using AndroidX.Core.Content;

using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Common.UI.Drawer;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters {

	public abstract class BaseInfoListAdapter : BaseViewHolderArrayAdapter<InfoItem, InfoItemViewHolder> {

		public event System.EventHandler<InfoItemCellEventArgs> EditButtonClick;
		public event System.EventHandler<InfoItemCellEventArgs> RightButtonClicked;
		public event System.EventHandler<InfoItemCellEventArgs> LeftButtonClicked;

		public BaseInfoListAdapter(Context context, IList<InfoItem> items) : base(context, Resource.Layout.infoitem_list_item, items) { }

		/// <summary>
		/// Rows are never selectable; interaction happens only through the edit and update buttons,
		/// which have their own click handlers.
		/// </summary>
		public override bool IsEnabled(int position) {
			//The list will only serve to display information
			return false;
		}

		/// <summary>
		/// The event delegates are read once per holder, so handlers must be subscribed before rows
		/// are created to reach every row.
		/// </summary>
		protected override InfoItemViewHolder CreateViewHolder(View v) {
			return new InfoItemViewHolder(v, EditButtonClick, LeftButtonClicked, RightButtonClicked);
		}

		protected override void PopulateViewHolder(InfoItemViewHolder viewHolder, InfoItem item, int position) {
			bool changeSection;

			// Example: sections General, General, Network give headers at positions 0 and 2 only;
			// only consecutive rows of the same section share one header.
			if(position == 0) {
				changeSection = true;
			} else {
				InfoItem previousItem = GetItem(position - 1);
				changeSection = !(previousItem.Section == item.Section);
			}

			viewHolder.Populate(item, changeSection, IsEditableSection(item.Section));
		}

		/// <summary>
		/// Subclasses override this to offer the edit button on a section's header; by default no
		/// section is editable.
		/// </summary>
		protected virtual bool IsEditableSection(InfoItem.InfoSection section) {
			return false;
		}
	}

	public class InfoItemViewHolder : BaseViewHolder {

		/// <summary>
		/// Updated by each Populate so the button handlers report the item the recycled row shows
		/// now.
		/// </summary>
		private InfoItem currentItem;
		private readonly ViewGroup headerViewGroup;
		private readonly TextView headerTextView;
		private readonly ImageButton editImageButton;
		private readonly TextView labelTextView;
		private readonly TextView valueTextView;
		private readonly Button updateButtonLeft;
		private readonly Button updateButtonRight;
		private LinearLayout buttonsLL;
		private LinearLayout textviewsLL;
		private View separator;

		public InfoItemViewHolder(View view, System.EventHandler<InfoItemCellEventArgs> editButtonClickHandler, System.EventHandler<InfoItemCellEventArgs> leftButtonClickHandler = null, System.EventHandler<InfoItemCellEventArgs> rightButtonClickHandler = null) : base(view) {
			headerViewGroup = view.FindViewById<ViewGroup>(Resource.Id.header_tv);
			headerTextView = view.FindViewById<TextView>(Resource.Id.headerTextView);
			editImageButton = view.FindViewById<ImageButton>(Resource.Id.edit_button);
			updateButtonLeft = view.FindViewById<Button>(Resource.Id.update_button_left);
			updateButtonRight = view.FindViewById<Button>(Resource.Id.update_button_right);


			editImageButton.Focusable = false;
			editImageButton.FocusableInTouchMode = false;
			editImageButton.Click += (sender, e) => {
				if(editButtonClickHandler != null) {
					InfoItemCellEventArgs args = new InfoItemCellEventArgs();
					args.InfoItem = currentItem;
					editButtonClickHandler(this, args);
				}
			};

			updateButtonRight.Click += (object s, EventArgs e) => {
				if(rightButtonClickHandler != null) {
					InfoItemCellEventArgs args = new InfoItemCellEventArgs();
					args.InfoItem = currentItem;
					rightButtonClickHandler(this, args);
				}
			};

			updateButtonLeft.Click += (object s, EventArgs e) => {
				if(leftButtonClickHandler != null) {
					InfoItemCellEventArgs args = new InfoItemCellEventArgs();
					args.InfoItem = currentItem;
					leftButtonClickHandler(this, args);
				}
			};

			labelTextView = view.FindViewById<TextView>(Android.Resource.Id.Text1);
			valueTextView = view.FindViewById<TextView>(Android.Resource.Id.Text2);
			buttonsLL = view.FindViewById<LinearLayout>(Resource.Id.buttons);
			textviewsLL = view.FindViewById<LinearLayout>(Resource.Id.textViews);
			separator = view.FindViewById<View>(Resource.Id.separator);
		}

		public void Populate(InfoItem item, bool changeSection = false, bool editableSection = false) {
			currentItem = item;

			labelTextView.SetText(item.LabelResourceId);
			valueTextView.Text = item.Value;

			// A colour resource id of 0 or less is treated as unset, and the default blue text
			// colour is used.
			if(item.LabelColorResourceId > 0) {
				valueTextView.SetTextColor(new Color(ContextCompat.GetColor(valueTextView.Context, item.LabelColorResourceId)));
			} else {
				valueTextView.SetTextColor(new Color(ContextCompat.GetColor(valueTextView.Context, Resource.Color.bluetext)));
			}

			// A row with a button shows the button strip in place of the label and value texts and
			// drops the separator; the right button then carries the value as its text.
			buttonsLL.Visibility = item.HasButton ? ViewStates.Visible : ViewStates.Gone;
			textviewsLL.Visibility = item.HasButton ? ViewStates.Gone : ViewStates.Visible;
			separator.Visibility = item.HasButton ? ViewStates.Gone : ViewStates.Visible;
			updateButtonRight.Text = item.Value;
			// Invisible rather than Gone, so a lone right button keeps the same place as when both
			// buttons are shown.
			updateButtonLeft.Visibility = item.HasTwoButtons ? ViewStates.Visible : ViewStates.Invisible;

			// A header appears only on the first row of a section and never for rows without a
			// section.
			if(changeSection && item.Section != InfoItem.InfoSection.None) {
				int sectionNameResourceId = 0;

				switch(item.Section) {
					case InfoItem.InfoSection.General:
						sectionNameResourceId = Resource.String.general_module_info_section_heading;
						break;
					case InfoItem.InfoSection.Network:
						sectionNameResourceId = Resource.String.network_module_info_section_heading;
						break;
					case InfoItem.InfoSection.Versions:
						sectionNameResourceId = Resource.String.versions_module_info_section_heading;
						break;
					// Customer, like any unlisted section, has no heading string, so the header
					// text is cleared but the header row can still be shown.
					case InfoItem.InfoSection.Customer:
					default:
						break;
				}

				if(sectionNameResourceId != 0) {
					headerTextView.SetText(sectionNameResourceId);
				} else {
					headerTextView.Text = null;
				}
				
				if(editableSection) {
					editImageButton.Visibility = ViewStates.Visible;
				} else {
					editImageButton.Visibility = ViewStates.Gone;
				}

				editImageButton.Enabled = editableSection;

				// Button rows never show the header, even when they start a section.
				headerViewGroup.Visibility = item.HasButton ? ViewStates.Gone : ViewStates.Visible;
			} else {
				// Recycled rows must clear the header, or a header from an earlier binding would
				// stay visible.
				headerTextView.Text = null;
				headerViewGroup.Visibility = ViewStates.Gone;
			}
		}
	}
}
