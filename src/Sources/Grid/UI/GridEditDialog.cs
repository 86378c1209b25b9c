/*
 * Edits one Grid record in a modal form: the constructor copies the record into the entry widgets,
 * and the auto-configure button fetches grid info from the login server and fills entries from the
 * XML reply. OK copies the entries back, writes the record to the Couch database and publishes a
 * created or updated event. The widgets come from Build in the partial declaration, so they exist
 * only after Build has run.
 */
using Gtk;

namespace MyInventory.Sources.Grid.UI {
using System;
using System.Net;
using System.Xml;
using System.Xml.Linq;

public partial class GridEditDialog : Gtk.Dialog {
	
	private Divan.ICouchDatabase mCouchDb;
	private Grid mEditedObject;
	/// <summary>
	/// Set only in the constructor, when no grid was passed; it decides which event OK publishes.
	/// </summary>
	private bool mIsNew;
	
	
	
	public GridEditDialog(Divan.ICouchDatabase couchDb, Grid grid) {
		mCouchDb       = couchDb;	
		mEditedObject  = grid;
		// Build must run first, because it creates every widget that the handler hookup and
		// ValuesToDlg below touch.
		Build();
		AutoConfigureCtl.Clicked +=new EventHandler(OnAutoConfigureClicked);			
		if (mEditedObject==null) {
			mEditedObject = new Grid();
			mIsNew=true;
		}
		ValuesToDlg();
	}

	/// <summary>
	/// Only WebException and XmlException are caught and shown in an error box. An empty login
	/// entry does nothing, and any other exception propagates to the caller.
	/// </summary>
	private void OnAutoConfigureClicked(object sender,EventArgs e) {
		try {
			var loginUrl = LoginUrlCtl.Text;
			if (!string.IsNullOrEmpty(loginUrl)) {
				AutoConfigure(loginUrl);
			}
		} catch(Exception ex) when (ex is WebException || ex is XmlException) {
			var msg = new MessageDialog(this,DialogFlags.Modal,MessageType.Error,ButtonsType.Ok,"The grid info could not be read: {0}",ex.Message);
			msg.Run();
			msg.Destroy();
		}
	}

	private void AutoConfigure(string url) {
		var  configUrl = Utilities.EnsureHttpProtocol(url);
		
		Uri uri;
		if (!Uri.TryCreate(configUrl,UriKind.Absolute,out uri)) {
			var msg = new MessageDialog(this,DialogFlags.Modal,MessageType.Error,ButtonsType.Ok,"The login url does appear to be a valid url");
			msg.Run();
			msg.Destroy();
			return;
		}
		
		var gridInfoUri = new Uri(uri,"/get_grid_info"); 
				
		var webReq = WebRequest.Create(gridInfoUri);
		webReq.Method="GET";
		// Timeout is in milliseconds, so the request gives up after ten seconds with a
		// WebException.
		webReq.Timeout = 10000;
		
		using (var response = webReq.GetResponse()) {
			var stream = response.GetResponseStream();		
				
			if (stream!=null) {
				// While the reply is parsed, DTDs are skipped and no external resolver is used.
				var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
				var doc= XDocument.Load(XmlReader.Create(stream, settings));
				// A reply whose root is not gridinfo raises XmlException, which the click handler
				// reports.
				var rootGridInfo = doc.Element("gridinfo") ?? throw new XmlException("the answer holds no gridinfo");
				
				// Only elements present in the reply overwrite an entry, and absent ones keep what
				// was typed. The inventory and asset service entries are never set here.
				if (rootGridInfo.Element("gridnick")!=null) {
					NickCtl.Text = rootGridInfo.Element("gridnick").Value;
				}
				if (rootGridInfo.Element("gridname") !=null) {
					NameCtl.Text = rootGridInfo.Element("gridname").Value;
				}
				if (rootGridInfo.Element("login")!=null) {
					// The login entry itself is replaced by the server's login value.
					LoginUrlCtl.Text = rootGridInfo.Element("login").Value; 
				}
				if (rootGridInfo.Element("register")!=null) {
					RegisterUrlCtl.Text = rootGridInfo.Element("register").Value;
				}
				if (rootGridInfo.Element("help")!=null) {
					HelpUrlCtl.Text = rootGridInfo.Element("help").Value;
				}
				if (rootGridInfo.Element("welcome")!=null) {
					WelcomeUrlCtl.Text = rootGridInfo.Element("welcome").Value;
				}
				if (rootGridInfo.Element("economy")!=null) {
					EconomyUrlCtl.Text = rootGridInfo.Element("economy").Value;
				}
			}
		}
	}
	
	private void ValuesToDlg() {
		// A null or empty property shows as an empty entry.
		NickCtl.Text  = !string.IsNullOrEmpty(mEditedObject.Nick) ?mEditedObject.Nick :string.Empty;
		NameCtl.Text  = !string.IsNullOrEmpty(mEditedObject.Name) ?mEditedObject.Name :string.Empty;
		LoginUrlCtl.Text   = !string.IsNullOrEmpty(mEditedObject.LoginUrl) ?mEditedObject.LoginUrl :string.Empty;
		RegisterUrlCtl.Text  = !string.IsNullOrEmpty(mEditedObject.RegisterUrl) ?mEditedObject.RegisterUrl :string.Empty;
		HelpUrlCtl.Text  = !string.IsNullOrEmpty(mEditedObject.HelpUrl) ?mEditedObject.HelpUrl :string.Empty;		
		WelcomeUrlCtl.Text   = !string.IsNullOrEmpty(mEditedObject.WelcomeUrl) ?mEditedObject.WelcomeUrl :string.Empty;
		EconomyUrlCtl.Text  = !string.IsNullOrEmpty(mEditedObject.EconomyUrl) ?mEditedObject.EconomyUrl :string.Empty;
		InventoryServiceUrlCtl.Text  = !string.IsNullOrEmpty(mEditedObject.InventoryServiceUrl) ?mEditedObject.InventoryServiceUrl :string.Empty;
		AssetServiceUrlCtl.Text  = !string.IsNullOrEmpty(mEditedObject.AssetServiceUrl) ?mEditedObject.AssetServiceUrl :string.Empty;		
	}
	
	/// <summary>
	/// Every property is overwritten, so a blank entry is stored as an empty string rather than
	/// null.
	/// </summary>
	private void DlgToValues() {
		mEditedObject.Nick=NickCtl.Text;
		mEditedObject.Name=NameCtl.Text;
		mEditedObject.LoginUrl=LoginUrlCtl.Text;
		mEditedObject.RegisterUrl=RegisterUrlCtl.Text;
		mEditedObject.HelpUrl=HelpUrlCtl.Text;		
		mEditedObject.WelcomeUrl=WelcomeUrlCtl.Text;
		mEditedObject.EconomyUrl=EconomyUrlCtl.Text;
		mEditedObject.InventoryServiceUrl=InventoryServiceUrlCtl.Text;
		mEditedObject.AssetServiceUrl=AssetServiceUrlCtl.Text;
	}
	
	
	protected void OnButtonOkClicked (object sender, System.EventArgs e)
	{
		DlgToValues();
		// Entries are copied into the record before it is written. DocId is read only after
		// WriteDocument returns.
		mCouchDb.WriteDocument(mEditedObject);
		
		if (mIsNew) {
			MyInventory.UI.Infrastructure.EventPublisher.Publish<MyInventory.UI.Infrastructure.GridCreatedEvent>(new MyInventory.UI.Infrastructure.GridCreatedEvent(mEditedObject.DocId),this);
		} else {
			MyInventory.UI.Infrastructure.EventPublisher.Publish<MyInventory.UI.Infrastructure.GridUpdatedEvent>(new MyInventory.UI.Infrastructure.GridUpdatedEvent(mEditedObject.DocId),this);
		}
	}
}
}
