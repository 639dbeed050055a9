using JalriVex.Core;

namespace JalriVex.App.Dialogs;

/// <summary>The company's particulars — the fields <see cref="NewFileDialog"/> asks for, opened on the file's own values.</summary>
public sealed class CompanyEditDialog(ClientDocument doc) : NewFileDialog(doc);
