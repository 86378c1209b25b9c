/*
 * Modal GTK dialog that edits a grid account, or creates one for the given grid when none is
 * passed. The constructor builds the widgets, fills the download-policy combo with the policies
 * that grid allows, and copies account fields into the entries. OK copies the entries back, saves
 * the account and publishes a created or updated event. The combo holds only policy names, so each
 * selection is mapped back to a policy id by matching names against the known policies.
 */
using System;
using Divan;
using Gtk;
using MyInventory.Sources.Grid.Repositories;
using MyInventory.UI.Infrastructure;

namespace MyInventory.Sources.Grid.UI
{
    public class AccountManager : Gtk.Dialog
    {
		ICouchDatabase mCouchDb;
		Account mEditedObject;
		/// <summary>
		/// Set only when the constructor created the account. It decides which event OK publishes.
		/// </summary>
		bool mIsNew;

		private Gtk.Table InputFields;
		private Gtk.CheckButton AccountActiveCtl;
		private Gtk.ComboBox DownloadPolicyCtl;
		private Gtk.Label DownloadPolicyLbl;
		private Gtk.Entry FirstNameCtl;
		private Gtk.ComboBox GridCtl;
		private Gtk.Label GridLabel;
		private Gtk.Entry LastNameCtl;
		private Gtk.Entry PasswordCtl;
		private Gtk.Label PasswordLbl;
		private Gtk.Label UserNameLabel;
		private Gtk.Button buttonCancel;
		private Gtk.Button buttonOk;

        public AccountManager(ICouchDatabase couchDb, Account account, MyInventory.Sources.Grid.Grid grid)
        {
			mCouchDb = couchDb;
			mEditedObject = account;
            Build();
			// Hooked before the combo is filled, so the Active assignments below also set
			// DownloadPolicyId through the handler.
			this.DownloadPolicyCtl.Changed += new EventHandler(OnDownloadPolicyChanged);
			if (mEditedObject == null) 
			{
				mEditedObject = new Account ();
				mEditedObject.Grid = grid;
				// grid.Id is a string here and must parse as a Guid, or the constructor throws.
				mEditedObject.GridId = new Guid(grid.Id);
				mIsNew = true;
			}
			// index counts only the policies added to the combo, so it matches combo rows. For
			// example, if the second known policy is filtered out, the third lands at row 1.
			int index = 0;
			foreach (var policyId in DownloadPolicies.KnownPolicies.Keys) {
				var policy = DownloadPolicies.GetInstance(policyId, mEditedObject);
				if (IsPolicyValidForGrid(policy, grid)) {
					DownloadPolicyCtl.AppendText(policy.Name);
					if (policy.Id == mEditedObject.DownloadPolicyId) {
						DownloadPolicyCtl.Active = index;
					}
					index++;
				}
			}
			// If the account's policy was not offered, the first listed policy is selected, and
			// through the Changed handler it also becomes the account's policy.
			if (DownloadPolicyCtl.Active == -1) {
				DownloadPolicyCtl.Active = 0;
			}
			ValuesToDlg ();
        }

		private bool IsPolicyValidForGrid(IDownloadPolicy policy, MyInventory.Sources.Grid.Grid grid) {
			// Any policy is allowed unless the grid's login URL is restricted. In that case only
			// policies that IsSafe accepts are shown.
			return !DownloadPolicies.IsGridRestricted(grid.LoginUrl) || DownloadPolicies.IsSafe (policy);
		}
		private void OnDownloadPolicyChanged (object sender, EventArgs e)
		{
			TreeIter iter;
			if (DownloadPolicyCtl.GetActiveIter(out iter)) {
				var policyName = (string) DownloadPolicyCtl.Model.GetValue(iter, 0);
				foreach (var policyId in DownloadPolicies.KnownPolicies.Keys) {
					var policy = DownloadPolicies.GetInstance(policyId, mEditedObject);
					// Matching is by display name, and the first known policy with that name sets
					// the id.
					if (policy.Name == policyName) {
						mEditedObject.DownloadPolicyId = policy.Id;
						break;
					}
				}
				
			}
		}
		
		private void ValuesToDlg ()
		{
			if (!String.IsNullOrEmpty(mEditedObject.FirstName))
			  	FirstNameCtl.Text = mEditedObject.FirstName;
			if (!String.IsNullOrEmpty(mEditedObject.LastName))
				LastNameCtl.Text = mEditedObject.LastName;
			// The stored password is never shown. A fixed placeholder stands in for it and means
			// "unchanged".
			PasswordCtl.Text = "*****";
			AccountActiveCtl.Active = mEditedObject.IsActive;
		}
		
		private void DlgToValues ()
		{
			mEditedObject.FirstName = FirstNameCtl.Text;
			mEditedObject.LastName = LastNameCtl.Text;
			// Only text other than the placeholder replaces the password, and what is stored is
			// the MD5 hash from OpenMetaverse.Utils.MD5, not the typed text.
			if (PasswordCtl.Text != "*****")
				mEditedObject.Password = OpenMetaverse.Utils.MD5(PasswordCtl.Text);
			mEditedObject.IsActive = AccountActiveCtl.Active;
		}

        protected void OnButtonOkClicked(object sender, System.EventArgs e)
        {
			DlgToValues ();
			Accounts.Save (mCouchDb, mEditedObject);
            // A new account is initialized only after it has been saved, and is then announced as
            // a created source. An existing account publishes an update instead.
            if (mIsNew)
            {
				mEditedObject.Initialize(mCouchDb);
                EventPublisher.Publish<SourceCreatedEvent>(new SourceCreatedEvent (mEditedObject), this);
            }
			else
			  	EventPublisher.Publish<SourceUpdatedEvent>(new SourceUpdatedEvent (mEditedObject), this);
        }

		private Gtk.Entry CreateEntry (string name)
		{
			var entry = new Gtk.Entry ();
			entry.CanFocus = true;
			entry.Name = name;
			entry.IsEditable = true;
			// The mask character only shows when Visibility is false, which Build sets on the
			// password entry alone.
			entry.InvisibleChar = '●';
			return entry;
		}

		private Gtk.Label CreateLabel (string name, string text)
		{
			var label = new Gtk.Label ();
			label.Name = name;
			label.LabelProp = Mono.Unix.Catalog.GetString (text);
			return label;
		}

		private Gtk.Button CreateActionButton (string name, string stockId, Gtk.ResponseType response)
		{
			var button = new Gtk.Button ();
			button.CanDefault = true;
			button.CanFocus = true;
			button.Name = name;
			button.UseStock = true;
			button.UseUnderline = true;
			button.Label = stockId;
			this.AddActionWidget (button, response);
			// AddActionWidget packs the button into the action area. Its box-child settings are
			// then changed so the button keeps its natural size.
			var child = (Gtk.Box.BoxChild)this.ActionArea [button];
			child.Expand = false;
			child.Fill = false;
			return button;
		}

		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			this.Name = "MyInventory.Sources.Grid.UI.AccountManager";
			this.Title = Mono.Unix.Catalog.GetString ("AccountManager");
			this.WindowPosition = Gtk.WindowPosition.CenterOnParent;
			this.Modal = true;
			this.Resizable = false;

			var vbox = this.VBox;
			vbox.Name = "AccountManager_VBox";
			vbox.BorderWidth = 2;

			// Five rows and three columns: row 0 holds the username label with the first and last
			// name entries, and rows 1 to 4 hold password, grid, policy and the Active check.
			InputFields = new Gtk.Table (5, 3, false);
			InputFields.Name = "InputFields";
			InputFields.RowSpacing = 6;
			InputFields.ColumnSpacing = 6;

			AccountActiveCtl = new Gtk.CheckButton ();
			AccountActiveCtl.CanFocus = true;
			AccountActiveCtl.Name = "AccountActiveCtl";
			AccountActiveCtl.Label = Mono.Unix.Catalog.GetString ("Active");
			AccountActiveCtl.DrawIndicator = true;
			AccountActiveCtl.UseUnderline = true;
			InputFields.Attach (AccountActiveCtl, 1, 2, 4, 5, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			DownloadPolicyCtl = Gtk.ComboBox.NewText ();
			DownloadPolicyCtl.Name = "DownloadPolicyCtl";
			InputFields.Attach (DownloadPolicyCtl, 1, 2, 3, 4, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			DownloadPolicyLbl = CreateLabel ("DownloadPolicyLbl", "Policy");
			InputFields.Attach (DownloadPolicyLbl, 0, 1, 3, 4, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			FirstNameCtl = CreateEntry ("FirstNameCtl");
			InputFields.Attach (FirstNameCtl, 1, 2, 0, 1, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			GridCtl = Gtk.ComboBox.NewText ();
			// The grid combo and its label are disabled and later hidden, since the account's grid
			// comes only from the constructor argument.
			GridCtl.Sensitive = false;
			GridCtl.Name = "GridCtl";
			InputFields.Attach (GridCtl, 1, 2, 2, 3, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			GridLabel = CreateLabel ("GridLabel", "Grid");
			GridLabel.Sensitive = false;
			InputFields.Attach (GridLabel, 0, 1, 2, 3, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			LastNameCtl = CreateEntry ("LastNameCtl");
			InputFields.Attach (LastNameCtl, 2, 3, 0, 1, Gtk.AttachOptions.Expand | Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			PasswordCtl = CreateEntry ("PasswordCtl");
			PasswordCtl.Visibility = false;
			InputFields.Attach (PasswordCtl, 1, 2, 1, 2, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			PasswordLbl = CreateLabel ("PasswordLbl", "Password");
			InputFields.Attach (PasswordLbl, 0, 1, 1, 2, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			UserNameLabel = CreateLabel ("UserNameLabel", "Username");
			InputFields.Attach (UserNameLabel, 0, 1, 0, 1, Gtk.AttachOptions.Fill, Gtk.AttachOptions.Fill, 0, 0);

			vbox.Add (InputFields);
			var inputFieldsChild = (Gtk.Box.BoxChild)vbox [InputFields];
			inputFieldsChild.Position = 0;
			inputFieldsChild.Expand = false;
			inputFieldsChild.Fill = false;

			var actionArea = this.ActionArea;
			actionArea.Name = "dialog1_ActionArea";
			actionArea.Spacing = 10;
			actionArea.BorderWidth = 5;
			actionArea.LayoutStyle = Gtk.ButtonBoxStyle.End;

			buttonCancel = CreateActionButton ("buttonCancel", "gtk-cancel", Gtk.ResponseType.Cancel);
			buttonOk = CreateActionButton ("buttonOk", "gtk-ok", Gtk.ResponseType.Ok);
			((Gtk.Box.BoxChild)actionArea [buttonOk]).Position = 1;

			// ShowAll must run before the Hide calls, so the grid widgets end up hidden while the
			// rest becomes visible. The dialog itself stays hidden for the caller to show.
			if (this.Child != null)
				this.Child.ShowAll ();
			this.DefaultWidth = 406;
			this.DefaultHeight = 300;
			GridCtl.Hide ();
			GridLabel.Hide ();
			this.Hide ();
			// Only OK gets a handler. Cancel just emits its response, so nothing is saved.
			buttonOk.Clicked += new EventHandler (OnButtonOkClicked);
		}
}
}
