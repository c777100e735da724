/*
 * Shows the achievement list with a total score and a completion figure, recomputed each time the
 * page appears unless the app is resuming. Tapping an item shows its help. The sort button opens
 * an action sheet that marks the active order with an arrow, and picking that option again flips
 * it between descending and ascending.
 */
using System.Linq;
using PelveRa.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PelveRa
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Achievements : ContentPage
    {
        /// <summary>
        /// Holds "Default", "Completed", "CompletedAsc", "Score" or "ScoreAsc"; Sort_Clicked reads
        /// it to mark the current option and to decide whether a repeated choice flips direction.
        /// </summary>
        string currentSort = "Default";

        public Achievements()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            // While App.IsResuming is set, the flag is cleared and both the base call and the
            // refresh are skipped, so the next appearance refreshes normally.
            if (App.IsResuming) { App.IsResuming = false; return; }
            base.OnAppearing();
            Update();
        }

        void Update()
        {
            int score = 0;
            int completedCount = 0;

            foreach (Achievement a in Achievement.Achievements)
            {
                // IsNewlyCompleted runs on each achievement before IsComplete is read, and its
                // result is not used.
                a.IsNewlyCompleted();
                if (a.IsComplete) { completedCount++; score += a.Score; }
            }

            list.ItemsSource = Achievement.Achievements;
            // The same score goes to this page's label and to the menu page's label.
            lblScore.Text = App.MenuPage.lblScore.Text = score.ToString();

            // The cast to double avoids integer division; for example, 3 of 12 gives 25, shown as
            // "3/12 (25%)".
            double completion = completedCount / (double)Achievement.Achievements.Count * 100d;
            lblCompletion.Text = $"{completedCount}/{Achievement.Achievements.Count} ({System.Math.Round(completion)}%)";
        }

        void list_ItemTapped(System.Object sender, ItemTappedEventArgs e)
        {
            if (e.Item is Achievement a) a.ShowHelp();
        }

        async void Sort_Clicked(System.Object sender, System.EventArgs e)
        {
            string def = "Default";
            string completed = "Completed";
            string score = "Score";

            switch(currentSort)
            {
                case "Default": def += " ▼"; break;
                case "Completed": completed += " ▼"; break;
                case "CompletedAsc": completed += " ▲"; break;
                case "Score": score += " ▼"; break;
                case "ScoreAsc": score += " ▲"; break;
            }

            // The returned text includes any arrow suffix, so the checks below use StartsWith
            // rather than equality.
            string choice = await DisplayActionSheet("Sort By", "Cancel", null, def, completed, score);
            if (choice == null || choice == "Cancel") return;

            if (choice.StartsWith("Default"))
            {
                list.ItemsSource = Achievement.Achievements;
                currentSort = "Default";
            }
            else if (choice.StartsWith("Completed"))
            {
                // Only a repeat from "Completed" goes ascending; any other state, "CompletedAsc"
                // included, goes descending, which puts completed (true) items first.
                if (currentSort == "Completed")
                {
                    currentSort = "CompletedAsc";
                    list.ItemsSource = Achievement.Achievements.OrderBy(a => a.IsComplete);
                }
                else
                {
                    currentSort = "Completed";
                    list.ItemsSource = Achievement.Achievements.OrderByDescending(a => a.IsComplete);
                }
            }
            else if (choice.StartsWith("Score"))
            {
                if (currentSort == "Score")
                {
                    currentSort = "ScoreAsc";
                    list.ItemsSource = Achievement.Achievements.OrderBy(a => a.Score);
                }
                else
                {
                    currentSort = "Score";
                    list.ItemsSource = Achievement.Achievements.OrderByDescending(a => a.Score);
                }
            }
        }
    }
}
