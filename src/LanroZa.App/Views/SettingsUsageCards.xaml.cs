/*
 * Fills in two account cards, storage and plan, from the model on each Render call. Each card is
 * collapsed unless the user is signed in and the model holds the matching storage or billing data.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanroZa.App;
using LanroZa.Core.Models;

namespace LanroZa.App.Views
{
    // The account usage cards: account storage and usage-plan status. They hide
    // entirely when there is nothing to say — signed out, or a response lacking
    // the data.
    public sealed partial class SettingsUsageCards : UserControl
    {
        public SettingsUsageCards()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Render does nothing until this is set, leaving both cards as they were.
        /// </summary>
        internal Desktop.AppModel? Model { get; set; }

        internal void Render()
        {
            var model = Model;
            if (model is null)
            {
                return;
            }

            // Account storage: used / quota and a bar. Nothing to show when
            // signed out, or when the response didn't report usage.
            if (model.IsSignedIn && model.Storage is { } usage)
            {
                // Using 9.5 GB of a 10 GB limit gives 0.95, which exceeds 0.9 and shows the error
                // state. A zero limit gives 0, and usage over the limit is capped at 1.
                var fraction = usage.Limit > 0 ? Math.Min(1, (double)usage.Used / usage.Limit) : 0;
                StorageBar.Value = fraction;
                StorageBar.ShowError = fraction > 0.9;
                StorageCard.Description = $"{Desktop.Formatting.Bytes(usage.Used)} of {Desktop.Formatting.Bytes(usage.Limit)} used";
                StorageCard.Visibility = Visibility.Visible;
            }
            else
            {
                StorageCard.Visibility = Visibility.Collapsed;
            }

            if (model.IsSignedIn && model.Billing is { } b)
            {
                // A paid title needs both a tier and a monthly price; otherwise the free limit is
                // shown.
                PlanTitle.Text = b.Tier is { } tier && b.MonthlyPriceUsd is { } price
                    ? $"{tier} TB · ${price}/month"
                    : $"Free · {Desktop.Formatting.Bytes(b.Limit)}";
                // Only a subscriber with a known period end gets "Ends" or "Renews" with a date,
                // depending on CancelAtPeriodEnd.
                PlanCard.Description = b.IsSubscriber && b.CurrentPeriodEnd is { } end
                    ? (b.CancelAtPeriodEnd ? "Ends " : "Renews ") + Desktop.Formatting.Date(end)
                    : "";

                var payment = b.Status is BillingStatus.PastDue or BillingStatus.Unpaid;
                PaymentNote.Visibility = payment ? Visibility.Visible : Visibility.Collapsed;
                OverLimitNote.Visibility = b.OverLimit ? Visibility.Visible : Visibility.Collapsed;
                PlanButton.Content = b.IsSubscriber ? "Manage plan" : "Upgrade";
                // The button shows for subscribers, or for others when billing is enabled.
                PlanButton.Visibility = b.IsSubscriber || b.Enabled ? Visibility.Visible : Visibility.Collapsed;
                PlanCard.Visibility = Visibility.Visible;
            }
            else
            {
                PlanCard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Does nothing when no model is set.
        /// </summary>
        private void Plan_Click(object sender, RoutedEventArgs e) => Model?.OpenPlanInBrowser();
    }
}
