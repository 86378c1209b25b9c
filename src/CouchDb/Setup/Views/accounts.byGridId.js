function(doc) {
  if (doc.docType == "Account") {
    emit(doc.GridId, doc);
  }
}
