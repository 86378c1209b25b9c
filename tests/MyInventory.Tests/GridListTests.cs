/*
 * Tests that drive the account manager and grid list dialogs directly. Each test gets a fresh
 * seeded database from TestDatabase.Create. It finds private widgets by field name through
 * Ui.Field, sets their values and clicks their buttons. It then checks the outcome through the
 * Accounts and Grids repositories, not through the dialogs.
 */
using System;
using System.Linq;
using Gtk;
using MyInventory.Sources.Grid;
using MyInventory.Sources.Grid.Repositories;
using MyInventory.Sources.Grid.UI;
using Xunit;

namespace MyInventory.Tests
{
    public class GridListTests
    {
        [Fact]
        public void AccountSavedWithOkKeepsItsFieldsAndIsListedUnderItsGrid()
        {
            var couchDb = TestDatabase.Create();
            var local = Grids.GetByNick(couchDb, "local");
            // The dialog is opened for the seeded grid with nick "local", so the account it saves
            // belongs to that grid.
            var dialog = new AccountManager(couchDb, null, local);
            Ui.Field<Entry>(dialog, "FirstNameCtl").Text = "Dana";
            Ui.Field<Entry>(dialog, "LastNameCtl").Text = "Reed";
            Ui.Field<Entry>(dialog, "PasswordCtl").Text = "secret";
            Ui.Field<CheckButton>(dialog, "AccountActiveCtl").Active = true;
            Ui.Field<Button>(dialog, "buttonOk").Click();
            dialog.Destroy();

            var account = Accounts.GetByGridId(couchDb, local.Id).Single();
            // The stored account name is built as first name, space, last name, "@" and the grid
            // nick.
            Assert.Equal("Dana Reed@local", account.Name);
            // The stored password is the MD5 of the entered text, not the text itself.
            Assert.Equal(OpenMetaverse.Utils.MD5("secret"), account.Password);
            Assert.True(account.IsActive);
            // Lookups by grid nick plus first and last name, and by grid nick alone, must find the
            // same document as the lookup by grid id.
            Assert.Equal(account.DocId, Accounts.GetByName(couchDb, "local", "Dana", "Reed").DocId);
            Assert.Equal(account.DocId, Accounts.GetByNick(couchDb, "local").Single().DocId);
        }

        [Fact]
        public void OnALindenLabGridOnlyTheSafePoliciesAreOffered()
        {
            var couchDb = TestDatabase.Create();
            foreach (var nick in new[] { "aditi", "local" })
            {
                var dialog = new AccountManager(couchDb, null, Grids.GetByNick(couchDb, nick));
                // Ui.Rows lists the rows of the combo box's model, and each row is read as a
                // policy label.
                var offered = Ui.Rows(Ui.Field<ComboBox>(dialog, "DownloadPolicyCtl").Model).Cast<string>().ToList();
                // The "aditi" grid must offer only the restrictive policy, while "local" offers
                // three.
                if (nick == "aditi")
                    Assert.Equal(new[] { "Lindenlab restrictive" }, offered);
                else
                    Assert.Equal(3, offered.Count);
                // Each dialog is destroyed inside the loop, before the next one is built.
                dialog.Destroy();
            }
        }

        [Fact]
        public void AGridWithAccountsIsNotDeletedAndOneWithoutIs()
        {
            var couchDb = TestDatabase.Create();
            var dialog = new GridListDlg(couchDb);
            var gridList = Ui.Field<TreeView>(dialog, "GridListCtl");
            var listed = Ui.Rows(gridList.Model).Cast<Grid>().ToList();

            // "local" is given an account while the grid list is open: New account, fill in, OK
            gridList.SetCursor(gridList.Model.GetPath(Ui.Find(gridList.Model, listed.Single(g => g.Nick == "local"))), null, false);
            // The callback is queued before the click and runs from the main loop while the
            // account manager opened by that click is a toplevel. It fills the fields and presses
            // OK. Returning false removes the callback after one run. Single requires exactly one
            // open AccountManager.
            GLib.Idle.Add(() =>
            {
                var manager = Window.ListToplevels().OfType<AccountManager>().Single();
                Ui.Field<Entry>(manager, "FirstNameCtl").Text = "Zed";
                Ui.Field<Entry>(manager, "LastNameCtl").Text = "Zero";
                Ui.Field<Button>(manager, "buttonOk").Click();
                return false;
            });
            Ui.Field<Button>(dialog, "NewAccountCtl").Click();

            // DeleteGrid is private and is called by name. The "robin" grid has seeded accounts
            // and "local" was just given one, so only "osgrid", which has no account, may be
            // removed.
            Ui.Call(dialog, "DeleteGrid", listed.Single(g => g.Nick == "robin"));
            Ui.Call(dialog, "DeleteGrid", listed.Single(g => g.Nick == "local"));
            Ui.Call(dialog, "DeleteGrid", listed.Single(g => g.Nick == "osgrid"));

            Assert.NotNull(Grids.GetByNick(couchDb, "robin"));
            Assert.NotNull(Grids.GetByNick(couchDb, "local"));
            Assert.Null(Grids.GetByNick(couchDb, "osgrid"));
            dialog.Destroy();
        }
    }
}
