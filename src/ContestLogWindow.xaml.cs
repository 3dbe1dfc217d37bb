/*
 * Builds a ContestLogInfo from the name, exchange type, sent text, first serial, dupe rule and a
 * checkbox. Picking a preset copies its name into the name box and then resets the list to its
 * prompt. The exchange type switches the sent-text and serial fields on or off. Create validates
 * the fields and only then stores Result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FT710Remote.Logbook;

namespace FT710Remote;

/// <summary>Creates a new contest log, optionally named after a common contest.</summary>
public partial class ContestLogWindow : Window
{
	/// <summary>
	/// This is the index-0 placeholder; Preset_Changed ignores index 0, so selecting it changes
	/// nothing.
	/// </summary>
	private const string PickPrompt = "Common contests…";

	/// <summary>The new log, or null when cancelled.</summary>
	public ContestLogInfo Result { get; private set; }

	public ContestLogWindow()
	{
		InitializeComponent();
		PresetBox.Items.Add(PickPrompt);
		foreach (string preset in ContestLogInfo.CommonContests)
		{
			PresetBox.Items.Add(preset);
		}
		PresetBox.SelectedIndex = 0;
		Loaded += (_, _) => FocusName();
		ExchangeBox.SelectedIndex = 0;
		DupesBox.SelectedIndex = 0;
	}

	private void Preset_Changed(object sender, SelectionChangedEventArgs e)
	{
		if (PresetBox.SelectedIndex <= 0)
		{
			return;
		}
		NameBox.Text = (string)PresetBox.SelectedItem;
		// The reset is queued to run after this handler returns. Setting index 0 raises
		// Preset_Changed again, which then returns at once.
		Dispatcher.BeginInvoke(new Action(() =>
		{
			PresetBox.SelectedIndex = 0;
			FocusName();
			NameBox.CaretIndex = NameBox.Text.Length;
		}));
	}

	/// <summary>Lands the cursor and select-all in the name box - the one field every contest needs.</summary>
	private void FocusName()
	{
		NameBox.Focus();
		NameBox.SelectAll();
	}

	private void Exchange_Changed(object sender, SelectionChangedEventArgs e)
	{
		// The combo's index maps straight onto the ContestExchange values. A missing selection
		// (-1) is clamped to 0.
		ContestExchange exchange = (ContestExchange)Math.Max(0, ExchangeBox.SelectedIndex);
		SentTextBox.IsEnabled = exchange != ContestExchange.Serial;
		StartBox.IsEnabled = CutBox.IsEnabled = exchange != ContestExchange.Text;
	}

	private void Create_Click(object sender, RoutedEventArgs e)
	{
		string name = NameBox.Text.Trim();
		ContestExchange exchange = (ContestExchange)Math.Max(0, ExchangeBox.SelectedIndex);
		string problem = Validate(name, exchange);
		if (problem.Length > 0)
		{
			MessageBox.Show(this, problem, "New Contest Log", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// For a Text exchange the start box is disabled and its contents unused, so 1 is passed.
		// Otherwise int.Parse cannot fail, because Validate has already checked the number. The
		// creation time is taken in UTC.
		Result = new ContestLogInfo(
			name,
			exchange,
			SentTextBox.Text.Trim().ToUpperInvariant(),
			exchange == ContestExchange.Text ? 1 : int.Parse(StartBox.Text.Trim()),
			(ContestDupeRule)Math.Max(0, DupesBox.SelectedIndex),
			CutBox.IsChecked == true,
			DateTime.UtcNow);
		DialogResult = true;
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
	}

	private string Validate(string name, ContestExchange exchange)
	{
		if (name.Length == 0)
		{
			return "Type the contest's name, or pick one from the list.";
		}
		if (exchange != ContestExchange.Serial && SentTextBox.Text.Trim().Length == 0)
		{
			return "Enter the text you send (zone, locator, state…).";
		}
		// Serials must be 1 to 99999, so "0", "100000" or "abc" are rejected.
		if (exchange != ContestExchange.Text &&
			(!int.TryParse(StartBox.Text.Trim(), out int start) || start < 1 || start > 99999))
		{
			return "The first serial must be a number from 1.";
		}
		return "";
	}
}
