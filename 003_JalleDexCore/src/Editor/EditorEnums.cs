namespace JalleDex.Core.Editor
{
	/// <summary>What an editor row stands for in a culture.</summary>
	public enum EditorRowKind { Troop, ArmouredLevy, Champion, Guard }

	/// <summary>Where a saved troop is written: this culture only, or every culture that uses it.</summary>
	public enum EditorScope { WriteInCurrentCulture, EveryCultureUsingIt }

	/// <summary>Whether the editor's cover is asked to open or to close.</summary>
	public enum EditorCoverWay { Open, Closing }

	/// <summary>Why an exported file was not imported; None when it was.</summary>
	public enum EditorImportRefusal { None, NotAnExport, OtherEditor, ForeignTroop, UnknownEra }
}
