namespace FT710Remote.ViewModels;

/// <summary>What a mode change does to the dedicated CW console.</summary>
public enum CwConsoleModeAction { None, Open, Close, KeepOpenAndReapplyCw }
