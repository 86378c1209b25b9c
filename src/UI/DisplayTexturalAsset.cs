/*
 * Read-only dialog that decodes bytes as UTF-8 text and shows them next to the item's ids and
 * permissions. OK destroys it.
 */
using System;
using System.Text;
using MyInventory.Model;
using MyInventory.UI;
using OpenMetaverse;



using Gtk;
using Item = MyInventory.Model.Item;

namespace MyInventory.UI
{


    #region Using Directives

    #endregion

    public partial class DisplayTexturalAsset : Gtk.Dialog
    {
        #region Constructors (1)

        public DisplayTexturalAsset(byte[] utf8Text, Item item, Asset asset)
        {
            this.Build();
            // The placeholder is shown only when no bytes are given; an empty array gives an empty
            // buffer instead.
            string text = "<There is no text to display>" + Environment.NewLine;

            if(utf8Text != null)
            {
                // Encoding.UTF8 replaces invalid byte sequences with U+FFFD rather than throwing.
                text = Encoding.UTF8.GetString(utf8Text);
                if(String.IsNullOrEmpty(text))
                    text = String.Empty;
            }


            TextBuffer tb = this.Textview.Buffer;
            tb.Text = text;


            this.IdOverviewCtl.Item = item;


            // Creator, group, owner and permission flags are copied field by field from the item.
            PermissionsCtl.CreatorData = item.CreatorData;
            PermissionsCtl.CreatorId = item.CreatorId;
            PermissionsCtl.GroupId = item.GroupId;
            PermissionsCtl.OwnerId = item.OwnerId;
            PermissionsCtl.PermissionFlags = item.Permissions;
        }

        #endregion Constructors

        #region Protected Methods (1)

        protected void OnButtonOkClicked(object sender, System.EventArgs e)
        {
            this.Destroy();
        }

        #endregion Protected Methods
    }
}
