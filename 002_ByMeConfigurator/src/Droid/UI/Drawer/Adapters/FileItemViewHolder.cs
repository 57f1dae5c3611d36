/*
 * Binds one log-file row: a label showing when the file was created, plus delete and export
 * buttons. Each button raises its handler with the stored item's path. The handlers are fixed when
 * the holder is constructed. The label is derived from the date that PCLLogger reports for the
 * file name. It is formatted with the current UI culture's short date and short time patterns,
 * joined by a space.
 */
using System;
using Android.Widget;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Common;
using ByMeConfigurator.Droid.UI.Common;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class FileItemViewHolder : BaseViewHolder
    {
        /// <summary>
        /// Replaced on every Populate. Both button handlers read it, so it must be set before any
        /// click.
        /// </summary>
        private FileItem currentItem;

        private readonly TextView labelTextView;
        private readonly ImageButton deleteButton;
        private readonly ImageButton exportButton;

        public FileItemViewHolder(Android.Views.View view, EventHandler<string> deleteButtonClickHandler, EventHandler<string> exportButtonClickHandler) : base(view)
        {
            deleteButton = view.FindViewById<ImageButton>(Resource.Id.deleteButton);
            // Both buttons are made non-focusable so they do not take focus from the row.
            deleteButton.Focusable = false;
            deleteButton.FocusableInTouchMode = false;
            deleteButton.Click += (sender, e) =>
            {
                if (deleteButtonClickHandler != null)
                {
                    deleteButtonClickHandler(this, currentItem.Filename);
                }
            };
            exportButton = view.FindViewById<ImageButton>(Resource.Id.exportButton);
            exportButton.Focusable = false;
            exportButton.FocusableInTouchMode = false;
            exportButton.Click += (sender, e) =>
            {
                if (exportButtonClickHandler != null)
                {
                    exportButtonClickHandler(this, currentItem.Filename);
                }
            };
            labelTextView = view.FindViewById<TextView>(Resource.Id.text1);
        }

        public void Populate(FileItem item)
        {
            currentItem = item;
            // Using the short patterns of the UI culture makes the label follow the device's
            // language setting rather than a fixed format.
            string dateFormat = System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern;
            string timeFormat = System.Globalization.CultureInfo.CurrentUICulture.DateTimeFormat.ShortTimePattern;
            DateTime creationDate = PCLLogger.GetLogFileCreationDate(item.Filename);
            // The date part and the time part are formatted separately, one with each pattern.
            labelTextView.Text = creationDate.Date.ToString(dateFormat) + " " + creationDate.ToString(timeFormat);
        }
    }
}
