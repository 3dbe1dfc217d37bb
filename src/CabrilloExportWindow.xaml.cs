/*
 * Prefills the contest and station fields from a CabrilloDetails and lets the user edit them. The
 * category combo boxes are filled from the Cabrillo lists. Save first requires a contest name and
 * a callsign of at least three characters. It then stores a copy of the starting details in
 * Result, with the text trimmed and the categories set to what was chosen, and closes with
 * DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using FT710Remote.Logbook;

namespace FT710Remote;

/// <summary>
/// Asks for the contest and station details a contest log needs: the contest, the
/// operators, contact details, grid and location. Choices come from the Cabrillo spec.
/// </summary>
public partial class CabrilloExportWindow : Window
{
	/// <summary>
	/// The `with` copy in Save starts from this record, so any property this window does not set
	/// keeps its starting value.
	/// </summary>
	private readonly CabrilloDetails _start;

	/// <summary>The confirmed details.</summary>
	public CabrilloDetails Result { get; private set; }

	public CabrilloExportWindow(CabrilloDetails start, int qsos)
	{
		InitializeComponent();
		_start = start;
		// The count is pluralised and grouped by the current culture, e.g. 1 gives "1 QSO" and
		// 1234 gives "1,234 QSOs".
		IntroText.Text = "Saves this contest log ("
			+ (qsos == 1 ? "1 QSO" : $"{qsos:N0} QSOs")
			+ ") as a Cabrillo file to send to the contest sponsor. Check the contest name " +
			  "and category against the sponsor's rules.";
		ContestBox.Text = start.ContestId;
		CallBox.Text = start.Callsign;
		OperatorsBox.Text = start.Operators;
		NameBox.Text = start.Name;
		EmailBox.Text = start.Email;
		ClubBox.Text = start.Club;
		GridBox.Text = start.Grid;
		LocationBox.Text = start.Location;
		SoapboxBox.Text = start.Soapbox;
		Fill(OperatorBox, Cabrillo.OperatorCategories, start.Operator);
		Fill(AssistedBox, Cabrillo.AssistedCategories, start.Assisted);
		Fill(PowerBox, Cabrillo.PowerCategories, start.Power);
		Fill(BandBox, Cabrillo.BandCategories, start.Band);
		Fill(ModeBox, Cabrillo.ModeCategories, start.Mode);
		Loaded += (_, _) =>
		{
			ContestBox.Focus();
			ContestBox.SelectAll();
		};
	}

	private static void Fill(System.Windows.Controls.ComboBox box,
		System.Collections.Generic.IReadOnlyList<string> items, string chosen)
	{
		foreach (string item in items)
		{
			box.Items.Add(item);
		}
		// A saved value that is not in the list, such as an empty one, falls back to the first
		// entry. The list must not be empty, or items[0] throws.
		box.SelectedItem = items.Contains(chosen) ? chosen : items[0];
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		// The checks run in order and only the first failing message is shown. For example, a
		// callsign of "K1" is only two characters once trimmed, so it is rejected.
		string problem =
			ContestBox.Text.Trim().Length == 0
				? "Enter the contest name the sponsor asks for, e.g. CQ-WW-CW."
			: CallBox.Text.Trim().Length < 3
				? "Enter the callsign you used in the contest."
			: "";
		if (problem.Length > 0)
		{
			ProblemText.Text = problem;
			ProblemText.Visibility = Visibility.Visible;
			return;
		}
		// Result is set only after validation passes. The casts hold because every combo item was
		// added as a string.
		Result = _start with
		{
			ContestId = ContestBox.Text.Trim(),
			Callsign = CallBox.Text.Trim(),
			Operators = OperatorsBox.Text.Trim(),
			Name = NameBox.Text.Trim(),
			Email = EmailBox.Text.Trim(),
			Club = ClubBox.Text.Trim(),
			Grid = GridBox.Text.Trim(),
			Location = LocationBox.Text.Trim(),
			Soapbox = SoapboxBox.Text.Trim(),
			Operator = (string)OperatorBox.SelectedItem,
			Assisted = (string)AssistedBox.SelectedItem,
			Power = (string)PowerBox.SelectedItem,
			Band = (string)BandBox.SelectedItem,
			Mode = (string)ModeBox.SelectedItem,
		};
		DialogResult = true;
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
	}
}
