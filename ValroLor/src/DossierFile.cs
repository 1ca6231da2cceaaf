/*
 * Plain record of a dossier file's name, type, added and note strings.
 */
using System;

namespace ValroLor {
public class DossierFile { public string Name = "", Type = "", Added = "", Note = ""; }
}
