/*
 * Shows a list of backup archives, one row per file, and offers an export action for each. The
 * adapter builds one BackupFileItemViewHolder per row view and calls its Populate with that row's
 * FileItem. Populate reads an id and a timestamp from the file name when the name fits the
 * expected pattern, and shows "Custom" otherwise. Row clicks are turned off, so the row's export
 * button is the only thing that reacts. It raises ExportButtonClick with the file's full path, not
 * just its name.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using ByMeConfigurator.Common;
using ByMeConfigurator.Droid.Model;
using Android.Widget;
using System.Text.RegularExpressions;
using System.IO;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class BackupFilesListAdapter : BaseViewHolderArrayAdapter<FileItem, BackupFileItemViewHolder>
    {
        public event EventHandler<string> ExportButtonClick;

        public BackupFilesListAdapter(Android.Content.Context context, IList<FileItem> items) : base(context, Resource.Layout.fragment_watchdog_backup_item, items)
        {
        }

        protected override BackupFileItemViewHolder CreateViewHolder(View v)
        {
            // The event's current handlers are passed by value. Any handler added after a row's
            // holder is built is not seen by that row, so subscribe before the list is shown.
            return new BackupFileItemViewHolder(v, ExportButtonClick);
        }

        protected override void PopulateViewHolder(BackupFileItemViewHolder viewHolder, FileItem item, int position)
        {
            viewHolder.Populate(item);
        }

        protected virtual bool IsEditableSection(InfoItem.InfoSection section)
        {
            return true;
        }

        /// <summary>
        /// Returning false for every position turns off row selection and clicks. Only the export
        /// button inside a row reacts.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            return false;
        }
    }

    public class BackupFileItemViewHolder : BaseViewHolder
    {
        /// <summary>
        /// Set by Populate. The export click reads it, so Populate must have run before the button
        /// can be pressed.
        /// </summary>
        private FileItem currentItem;

        private readonly TextView indexTextView;
        private readonly TextView timestampTextView;
        private readonly TextView filenameTextView;
        private readonly Button exportButton;

        public BackupFileItemViewHolder(View view, EventHandler<string> exportButtonClickHandler) : base(view)
        {
            exportButton = view.FindViewById<Button>(Resource.Id.exportButton);
            // Keeps the button from taking focus away from its list row.
            exportButton.Focusable = false;
            exportButton.FocusableInTouchMode = false;
            exportButton.Click += (sender, e) =>
            {
                // Passes the full stored path, not the shortened name that is shown in the row.
                exportButtonClickHandler?.Invoke(this, currentItem.Filename);
            };
            indexTextView = view.FindViewById<TextView>(Resource.Id.text1);
            timestampTextView = view.FindViewById<TextView>(Resource.Id.textTimestamp);
            filenameTextView = view.FindViewById<TextView>(Resource.Id.textFilename);
        }

        public void Populate(FileItem item)
        {
            currentItem = item;

            string path = item.Filename;
            string fileName = Path.GetFileName(path);

            // These fallbacks stay when the name does not match, so foreign or renamed archives
            // show "Custom" in both fields.
            string formattedDate = "Custom";
            string watchdogId = "Custom";
            // The leading groups are greedy, so extra underscores end up in puid and customId gets
            // the last segment before the date. A name ending in _YYYY_MM_DD_hh_mm_ss.tar.gz shows
            // "YYYY/MM/DD - hh.mm.ss".
            var match = Regex.Match(fileName, @"(?<puid>.*)_(?<model>.*)_(?<customId>.*)_(?<date>\d{4}_\d{2}_\d{2})_(?<hour>\d{2}_\d{2}_\d{2}).tar.gz");
            if (match.Success)
            {
                formattedDate = match.Groups["date"].Value.Replace('_', '/');
                formattedDate += " - " + match.Groups["hour"].Value.Replace('_', '.');
                watchdogId = match.Groups["customId"].Value;
            }
            
            indexTextView.Text = watchdogId;
            timestampTextView.Text = formattedDate;
            filenameTextView.Text = fileName;
        }
    }
}
