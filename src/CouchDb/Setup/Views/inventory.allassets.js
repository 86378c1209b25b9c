function(doc) {
  if (doc.docType && doc.docType.indexOf("Asset") == 0) {
    emit(doc._id, doc);
  }
}
