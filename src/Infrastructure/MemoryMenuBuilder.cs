using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using FT710Remote.ViewModels;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Fills the main window's Memory menu: each of the PC's memory slots with Recall, Store and Clear,
/// the choice between the PC's slots and the radio's own memory channels, and the memory-button row.
/// Items are bound to the view model, so the menu stays current once built.
/// </summary>
public static class MemoryMenuBuilder
{
    public static void Populate(MenuItem menu, MainViewModel vm)
    {
        menu.Items.Clear();
        foreach (var slot in vm.Memories)
        {
            // "M1   14.074.000 USB", following the slot as it is stored and cleared.
            var item = new MenuItem { HeaderStringFormat = slot.Name + "   {0}" };
            item.SetBinding(HeaderedItemsControl.HeaderProperty,
                new Binding(nameof(MemorySlotViewModel.Description)) { Source = slot });
            item.Items.Add(Command("Recall", vm.RecallMemoryCommand, slot));
            item.Items.Add(Command("Store the current frequency", vm.SaveMemoryCommand, slot));
            item.Items.Add(Command("Clear", vm.ClearMemoryCommand, slot));
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Check("Use the PC's memories", vm, nameof(MainViewModel.UsePcMemories)));
        menu.Items.Add(Check("Use the radio's memory channels", vm, nameof(MainViewModel.UseRadioMemories)));
        menu.Items.Add(Command("Read the radio's memories", vm.ReadRadioMemoriesCommand, null));
        menu.Items.Add(new Separator());
        menu.Items.Add(Check("Show the memory buttons", vm, nameof(MainViewModel.ShowMemoryButtons)));
    }

    private static MenuItem Command(string header, ICommand command, object? parameter)
        => new() { Header = header, Command = command, CommandParameter = parameter };

    private static MenuItem Check(string header, MainViewModel vm, string property)
    {
        var item = new MenuItem { Header = header, IsCheckable = true };
        item.SetBinding(MenuItem.IsCheckedProperty, new Binding(property) { Source = vm, Mode = BindingMode.TwoWay });
        return item;
    }
}
