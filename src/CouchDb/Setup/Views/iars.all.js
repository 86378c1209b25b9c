function(doc) {
  if (doc.docType == "Iar") {
    emit(doc.Name, doc);
  }
}
