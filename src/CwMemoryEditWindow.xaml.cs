/*
 * Edits the radio's five CW keyer memories. Loading and Reload read slots 1 to 5 from the
 * RadioService into the boxes. Save writes each box back, shows the string each write returns, and
 * closes with DialogResult true.
 */
using FT710Remote.Radio;
using System.Windows;
using System.Windows.Controls;

namespace FT710Remote;

public partial class CwMemoryEditWindow : Window
{
  private readonly TextBox[] _boxes;
  private readonly RadioService _radio;

  public CwMemoryEditWindow(RadioService radio)
  {
    _radio = radio;
    InitializeComponent();
    _boxes = [M1Box, M2Box, M3Box, M4Box, M5Box];
    Loaded += ((object _, RoutedEventArgs _) => LoadFromRadio());
  }

  private void LoadFromRadio()
  {
    int num = 0;
    for (int i = 1; i <= 5; i++)
    {
      string text = _radio.ReadCwMemoryText(i);
      _boxes[i - 1].Text = text ?? "";
      // A null read leaves its box empty. The status reports success if even one slot was read.
      if (text != null)
      {
        num++;
      }
    }
    StatusText.Text = ((num > 0) ? "Loaded the current memory contents from the radio." : "Could not read the memories — connect the FT-710 in CW mode, then Reload.");
  }

  private void Reload_Click(object sender, RoutedEventArgs e)
  {
    LoadFromRadio();
  }

  private void Save_Click(object sender, RoutedEventArgs e)
  {
    for (int i = 1; i <= 5; i++)
    {
      // Each box is replaced with the string the write call returns.
      _boxes[i - 1].Text = _radio.WriteCwMemoryText(i, _boxes[i - 1].Text);
    }
    StatusText.Text = "Saved to the radio's keyer memories.";
    DialogResult = true;
    Close();
  }

  private void Cancel_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }
}
