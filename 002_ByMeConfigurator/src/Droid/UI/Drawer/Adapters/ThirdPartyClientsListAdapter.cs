/*
 * Lists third-party clients, each row showing the client's name and the name of the vendor it
 * belongs to. The constructor builds a vendor list that runs parallel to the client list. At bind
 * time the row's position picks that vendor. Each row has delete and edit buttons that raise the
 * adapter's events with the client's ID. Rows themselves cannot be clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using ByMeConfigurator.Common.Model;
using ByMeConfigurator.Droid.Model;
using ByMeConfigurator.Droid.UI.Common;
using Android.Views;
using Android.Widget;
using LibIpConnector.Model;
using ByMeConfigurator.Common.Service;
using AndroidX.Core.Content;

namespace ByMeConfigurator.Droid.UI.Drawer.Adapters
{
    public class ThirdPartyClientViewHolder : BaseViewHolder
    {
        /// <summary>
        /// Set by Populate; both button handlers read its ClientID, so a row must be populated
        /// before a press.
        /// </summary>
        private ThirdPartyClient currentItem;

        private readonly TextView titleTV;
        private readonly TextView subTitleTV;
        private readonly ImageButton deleteButton;
        private readonly ImageButton editButton;

        public ThirdPartyClientViewHolder(Android.Views.View view, EventHandler<string> deleteButtonClickHandler, EventHandler<string> editButtonClickHandler) : base(view)
        {
            deleteButton = view.FindViewById<ImageButton>(Resource.Id.deleteButton);
            deleteButton.Focusable = false;
            deleteButton.FocusableInTouchMode = false;
            // The delete and edit handlers are fixed when the holder is built, so later
            // subscribers are not seen by existing rows.
            deleteButton.Click += (sender, e) =>
            {
                if (deleteButtonClickHandler != null)
                {
                    deleteButtonClickHandler(this, currentItem.ClientID);
                }
            };

            editButton = view.FindViewById<ImageButton>(Resource.Id.editButton);
            editButton.Focusable = false;
            editButton.FocusableInTouchMode = false;
            editButton.Click += (sender, e) =>
            {
                if (editButtonClickHandler != null)
                {
                    editButtonClickHandler(this, currentItem.ClientID);
                }
            };
            titleTV = view.FindViewById<TextView>(Resource.Id.text1);
            subTitleTV = view.FindViewById<TextView>(Resource.Id.text2);
        }

        public void Populate(ThirdPartyClient item, string vendorName)
        {
            currentItem = item;
            titleTV.Text = item.DisplayName;
            subTitleTV.Text = vendorName;
        }
    }

    public class ThirdPartyClientsListAdapter : BaseViewHolderArrayAdapter<ThirdPartyClient, ThirdPartyClientViewHolder>
    {
        public event EventHandler<string> DeleteButtonClick;
        public event EventHandler<string> EditButtonClick;

        /// <summary>
        /// Index i holds the vendor for the client at index i, so this only lines up while the
        /// client list is unchanged since construction.
        /// </summary>
        List<ThirdPartyVendor> vendorOfClients = new List<ThirdPartyVendor>();

        public ThirdPartyClientsListAdapter(Android.Content.Context context, IList<ThirdPartyClient> clients, List<ThirdPartyVendor> vendors) : base(context, Resource.Layout.fragment_third_party_client_item, clients)
        {
            foreach (var client in clients)
            {
                // Find takes the first vendor whose Clients contains this client, using the list's
                // Contains equality. It yields null when no vendor matches.
                vendorOfClients.Add(vendors.Find(v => { return v.Clients.Contains(client); }));
            }
        }

        protected override ThirdPartyClientViewHolder CreateViewHolder(View v)
        {
            return new ThirdPartyClientViewHolder(v, DeleteButtonClick, EditButtonClick);
        }

        protected override void PopulateViewHolder(ThirdPartyClientViewHolder viewHolder, ThirdPartyClient item, int position)
        {
            // Each client must have had a matching vendor; a null entry here makes reading Name
            // fail.
            ThirdPartyVendor curVendor = vendorOfClients[position];

            viewHolder.Populate(item, curVendor.Name);
        }

        protected virtual bool IsEditableSection(InfoItem.InfoSection section)
        {
            return true;
        }

        /// <summary>
        /// Rows are disabled; only their delete and edit buttons react.
        /// </summary>
        public override bool IsEnabled(int position)
        {
            return false;
        }
    }
}
