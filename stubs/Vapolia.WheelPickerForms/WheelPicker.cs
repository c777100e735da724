// Stand-in for the Vapolia.WheelPickerForms package: the wheel picker, with no drawing or animation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Vapolia.WheelPickerCore;
using Xamarin.Forms;

namespace Vapolia.WheelPickerForms
{
    /// <summary>
    /// Stand-in for Vapolia's slot-machine style picker. Nothing is drawn or animated: it keeps
    /// the items and the selection, and <see cref="Select"/> does what a user's turn of a wheel
    /// does.
    /// </summary>
    public class WheelPicker : View
    {
        public static readonly BindableProperty ItemsSourceSimpleProperty = BindableProperty.Create(
            nameof(ItemsSourceSimple), typeof(IList), typeof(WheelPicker), null);

        public static readonly BindableProperty SelectedItemsIndexProperty = BindableProperty.Create(
            nameof(SelectedItemsIndex), typeof(IntegerList), typeof(WheelPicker), null, BindingMode.TwoWay,
            defaultValueCreator: b => new IntegerList());

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            nameof(Command), typeof(ICommand), typeof(WheelPicker), null);

        public static readonly BindableProperty ItemTextFontProperty = BindableProperty.Create(
            nameof(ItemTextFont), typeof(Font), typeof(WheelPicker), default(Font));

        public WheelPicker()
        {
        }

        /// <summary>The items of the wheel (one wheel: a flat list; the app's lists hold strings
        /// or objects shown through the wheel's ItemTemplate).</summary>
        public IList ItemsSourceSimple
        {
            get => (IList)GetValue(ItemsSourceSimpleProperty);
            set => SetValue(ItemsSourceSimpleProperty, value);
        }

        /// <summary>Element i is the selected row of wheel i. Setting it moves the wheels and
        /// raises no event and runs no command.</summary>
        public IntegerList SelectedItemsIndex
        {
            get => (IntegerList)GetValue(SelectedItemsIndexProperty);
            set => SetValue(SelectedItemsIndexProperty, value);
        }

        /// <summary>Run after a user's selection, with a ValueTuple&lt;int, int, IList&lt;int&gt;&gt;
        /// = (wheelIndex, selectedItemIndex, selectedItemsIndexes), if CanExecute allows it.</summary>
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public Font ItemTextFont
        {
            get => (Font)GetValue(ItemTextFontProperty);
            set => SetValue(ItemTextFontProperty, value);
        }

        /// <summary>One definition per wheel.</summary>
        public IList<WheelDefinition> WheelDefinitions { get; } = new ObservableCollection<WheelDefinition>();

        /// <summary>Raised after a user's selection (not when SelectedItemsIndex is set from code).</summary>
        public event EventHandler<WheelChangedEventArgs> SelectedItemIndexChanged;

        /// <summary>Spin animation only: the selection stays where it is.</summary>
        public void Spin(int delta, int wheelIndex)
        {
        }

        /// <summary>
        /// Host hook: what a user's turn of wheel <paramref name="wheelIndex"/> to row
        /// <paramref name="itemIndex"/> does. SelectedItemsIndex becomes a new list with that row at
        /// that wheel, then SelectedItemIndexChanged is raised, then Command runs (if it can).
        /// </summary>
        public void Select(int wheelIndex, int itemIndex)
        {
            if (wheelIndex < 0 || (WheelDefinitions.Count > 0 && wheelIndex >= WheelDefinitions.Count))
                throw new ArgumentOutOfRangeException(nameof(wheelIndex), wheelIndex,
                    $"The picker has {WheelDefinitions.Count} wheel(s).");
            var items = ItemsSourceSimple;
            if (itemIndex < 0 || (items != null && WheelDefinitions.Count <= 1 && itemIndex >= items.Count))
                throw new ArgumentOutOfRangeException(nameof(itemIndex), itemIndex,
                    $"The wheel has {items?.Count ?? 0} item(s).");

            var selected = new IntegerList(SelectedItemsIndex ?? new IntegerList());
            while (selected.Count <= wheelIndex)
                selected.Add(0);
            selected[wheelIndex] = itemIndex;
            SelectedItemsIndex = selected;

            SelectedItemIndexChanged?.Invoke(this, new WheelChangedEventArgs(wheelIndex, itemIndex));

            var command = Command;
            var parameter = (wheelIndex, itemIndex, (IList<int>)selected);
            if (command != null && command.CanExecute(parameter))
                command.Execute(parameter);
        }
    }
}
