/*
 * Lists log files, and each row offers delete and export buttons. Both events are passed to every
 * FileItemViewHolder when it is created, and the holder raises them with the row's file path. Rows
 * themselves cannot be clicked.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using ByMeConfigurator.Droid.Model;
using Java.Lang;
using Android.Widget;
using Android.Content;
using Object = Java.Lang.Object;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class DeveloperOptionsListAdapter : BaseViewHolderArrayAdapter<FileItem, FileItemViewHolder>
    {
        public event EventHandler<string> DeleteButtonClick;
        public event EventHandler<string> ExportButtonClick;

        public DeveloperOptionsListAdapter(Android.Content.Context context, IList<FileItem> items) : base(context, Resource.Layout.fragment_developer_options_item, items)
        {
        }

        protected override FileItemViewHolder CreateViewHolder(View v)
        {
            // Handler lists are captured when the holder is built, so subscribe to both events
            // before the list is displayed.
            return new FileItemViewHolder(v, DeleteButtonClick, ExportButtonClick);
        }

        protected override void PopulateViewHolder(FileItemViewHolder viewHolder, FileItem item, int position)
        {
            viewHolder.Populate(item);
        }

        protected virtual bool IsEditableSection(InfoItem.InfoSection section)
        {
            return true;
        }

        /// <summary>
        /// All rows are disabled; only the buttons inside them react.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            return false;
        }
    }
}
