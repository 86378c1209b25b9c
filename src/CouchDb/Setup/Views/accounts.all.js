function(doc) {
  if (doc.docType == "Account") {
    emit([doc.GridNick, doc.FirstName, doc.LastName], doc);
  }
}
