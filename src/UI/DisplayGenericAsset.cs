/*
 * Read-only dialog showing an item's id, asset id and the asset's byte stream id, along with the
 * item's creator, owner, group and permission data. Build lays out the widgets before the
 * constructor fills them, and OK destroys the dialog.
 */
namespace MyInventory.UI
{
    using System;
    using MyInventory.Model;
    using MyInventory.UI;
    using OpenMetaverse;

    #region Using Directives

    using Gtk;
    using Item = MyInventory.Model.Item;

    #endregion

    public partial class DisplayGenericAsset : Gtk.Dialog
    {
        #region Constructors (1)

        public DisplayGenericAsset(Item item, MyInventory.Model.Asset asset)
        {
            this.Build();
            this.ItemIdCtl.Text = item.Id.ToString();
            this.AssetIdCtl.Text = item.AssetId.ToString();

            if (asset != null)
            {
                // A null asset leaves the byte stream field empty, and a null id also shows as
                // empty.
                this.ByteStreamCtl.Text = (asset.ByteStreamId ?? String.Empty);
            }

            this.Permissions.CreatorData = item.CreatorData;
            this.Permissions.CreatorId = item.CreatorId;
            this.Permissions.GroupId = item.GroupId;
            this.Permissions.OwnerId = item.OwnerId;
            this.Permissions.PermissionFlags = item.Permissions;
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
