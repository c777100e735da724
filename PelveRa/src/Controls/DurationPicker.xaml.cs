/*
 * Two-wheel picker view that works either as an hours-and-minutes duration picker or as a
 * month-and-year picker, depending on which Initiliase overload is called. Each overload fills
 * HourSource and MinuteSource, builds the commands the wheels invoke on selection, binds the view
 * to itself, then syncs both wheel indexes from the starting value. A wheel command stores the
 * chosen index and rebuilds the value from that index plus the other field. SetSelectedDuration
 * and SetSelectedDate go the other way, from a value to both indexes. Initiliase must run before
 * SelectedDuration or SelectedDate is set, because both setters look values up in the sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Vapolia.WheelPickerForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DurationPicker : ContentView, INotifyPropertyChanged
    {
        public ObservableCollection<object> HourSource { get; set; }
        public ObservableCollection<object> MinuteSource { get; set; }

        public Command<(int section, int memberIndex, IList<int> selectedIndexes)> MinuteSelectedCommand { get; set; }
        public Command<(int section, int memberIndex, IList<int> selectedIndexes)> HourSelectedCommand { get; set; }

        /// <summary>
        /// Each wheel position is held as a one-element list of indexes.
        /// </summary>
        private IntegerList selectedHourIndex;
        public IntegerList SelectedHourIndex
        {
            get { return selectedHourIndex; }
            set
            {
                selectedHourIndex = value;
                OnPropertyChanged(nameof(SelectedHourIndex));
            }
        }

        private IntegerList selectedMinuteIndex;
        public IntegerList SelectedMinuteIndex
        {
            get { return selectedMinuteIndex; }
            set
            {
                selectedMinuteIndex = value;
                OnPropertyChanged(nameof(SelectedMinuteIndex));
            }
        }

        private TimeSpan selectedDuration;
        public TimeSpan SelectedDuration
        {
            get { return selectedDuration; }
            set { SetSelectedDuration(value); }
        }

        private DateTime selectedDate;
        public DateTime SelectedDate
        {
            get { return selectedDate; }
            set { SetSelectedDate(value); }
        }

        private string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        private string subtitle;
        public string Subtitle
        {
            get { return subtitle; }
            set
            {
                if (subtitle != value)
                {
                    subtitle = value;
                    OnPropertyChanged(nameof(Subtitle));
                }
            }
        }

        public DurationPicker()
        {
            InitializeComponent();
        }

        public void Initiliase(TimeSpan currentDuration)
        {
            Title = "Set Duration";
            Subtitle = "( hours    :  minutes )";

            HourSource = new ObservableCollection<object>(Enumerable.Range(0, 24).Select(hour => hour.ToString()));
            MinuteSource = new ObservableCollection<object>(Enumerable.Range(0, 60).Select(min => min.ToString()));

            // The field is set directly here because the commands below read it before the first
            // selection arrives.
            selectedDuration = currentDuration;

            MinuteSelectedCommand = new Command<(int section, int selectedIndex, IList<int> selectedIndexes)>(tuple =>
            {
                var index = tuple.selectedIndex;
                SelectedMinuteIndex = new IntegerList(new List<int> { index });
                // Only the minutes change and the current hours are kept, so 2:15 with minute
                // index 30 becomes 2:30. The setter then recomputes both indexes.
                SelectedDuration = new TimeSpan(selectedDuration.Hours, index, 0);
            });

            HourSelectedCommand = new Command<(int section, int selectedIndex, IList<int> selectedIndexes)>(tuple =>
            {
                var index = tuple.selectedIndex;
                SelectedHourIndex = new IntegerList(new List<int> { index });
                SelectedDuration = new TimeSpan(index, selectedDuration.Minutes, 0);
            });

            // The sources and commands are plain properties that raise no change notification.
            // Assigning BindingContext after they are built lets the bindings read their final
            // values.
            BindingContext = this;
            SetSelectedDuration(currentDuration);
        }

        void SetSelectedDuration(TimeSpan duration)
        {
            selectedDuration = duration;
            // The index is looked up by the hour's text. TimeSpan.Hours is only the hour
            // component, so 25:30 selects hour 1 and minute 30.
            SelectedHourIndex = new IntegerList(new List<int> { HourSource.IndexOf(duration.Hours.ToString()) });
            SelectedMinuteIndex = new IntegerList(new List<int> { MinuteSource.IndexOf(duration.Minutes.ToString()) });

            OnPropertyChanged(nameof(SelectedDuration));
        }

        public void Initiliase(DateTime currentDate, int startYear, string title)
        {
            HourSource = new ObservableCollection<object> { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
            // Lists every year from startYear to the current year inclusive, so the count is
            // current year minus startYear plus one. A startYear more than one past the current
            // year gives a negative count, which Enumerable.Range rejects.
            MinuteSource = new ObservableCollection<object>(Enumerable.Range(startYear, DateTime.Now.Year - startYear + 1).Select(min => min.ToString()));

            selectedDate = currentDate;

            MinuteSelectedCommand = new Command<(int section, int selectedIndex, IList<int> selectedIndexes)>(tuple =>
            {
                var index = tuple.selectedIndex;
                SelectedMinuteIndex = new IntegerList(new List<int> { index });
                // The year is parsed back from the wheel's text, and the day is always reset to
                // the 1st.
                SelectedDate = new DateTime(int.Parse(MinuteSource[index].ToString()), selectedDate.Month, 1);
            });

            HourSelectedCommand = new Command<(int section, int selectedIndex, IList<int> selectedIndexes)>(tuple =>
            {
                var index = tuple.selectedIndex;
                SelectedHourIndex = new IntegerList(new List<int> { index });
                // Index 0 is January, so one is added to get the month number.
                SelectedDate = new DateTime(selectedDate.Year, index + 1, 1);
            });

            BindingContext = this;
            Title = title;
            Subtitle = "";

            SetSelectedDate(currentDate);
        }

        void SetSelectedDate(DateTime date)
        {
            selectedDate = date;
            SelectedHourIndex = new IntegerList(new List<int> { date.Month - 1 });
            // A year outside the listed range yields index -1.
            SelectedMinuteIndex = new IntegerList(new List<int> { MinuteSource.IndexOf(date.Year.ToString()) });

            OnPropertyChanged(nameof(SelectedDate));
        }
    }
}
