function(doc) {
  if (doc.docType == "Grid") {
    emit(doc.Nick, doc);
  }
}
