function(doc) {
  if (doc.docType == "Item" || doc.docType == "Folder" || doc.docType == "ItemLink" || doc.docType == "FolderLink") {
    emit([doc.InventoryId, doc._id], doc);
  }
}
