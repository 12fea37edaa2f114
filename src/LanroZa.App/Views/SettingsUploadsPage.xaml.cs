/*
 * Shows the upload settings: a speed-limit picker, a list of failed uploads and up to 50 active
 * uploads. Shown asks the model to refresh its uploads and then renders, and ModelChanged renders
 * again only when the uploads, the speed limit or everything (a null property) may have changed.
 * Render rebuilds the failed list each time but keeps one card per active upload id between
 * renders. The limit picker writes the chosen limit to the model, and a flag stops its own item
 * rebuilds from triggering that write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LanroZa.App;
using LanroZa.Core.Store;

namespace LanroZa.App.Views
{
    public sealed partial class SettingsUploadsPage : UserControl, ISettingsPage
    {
        // At most this many active uploads are listed.
        private const int MaxActiveRows = 50;

        // Common upload-speed limits. 0 = unlimited; others bytes/second. A
        // previously-saved limit that isn't in this list is added as its own entry.
        private static readonly (string Label, long Bytes)[] Limits = new[]
        {
            ("Unlimited", 0L),
            ("1 MB/s", 1_000_000L),
            ("5 MB/s", 5_000_000L),
            ("10 MB/s", 10_000_000L),
            ("25 MB/s", 25_000_000L),
        };

        private readonly SettingsWindow _window;
        private readonly Desktop.AppModel _model;
        /// <summary>
        /// Cards keyed by upload id and kept across renders, so a row keeps the same card and
        /// progress bar while it stays in the first MaxActiveRows; ids missing from the latest
        /// render are dropped.
        /// </summary>
        private readonly Dictionary<long, SettingsCard> _activeCards = new();
        /// <summary>
        /// True only while RenderLimit refills LimitCombo, so that clearing and re-adding items
        /// does not reach the model through Limit_SelectionChanged.
        /// </summary>
        private bool _rendering;

        internal SettingsUploadsPage(SettingsWindow window)
        {
            _window = window;
            _model = window.Model;
            InitializeComponent();
        }

        public void Shown()
        {
            try
            {
                _model.RefreshUploads();
            }
            catch (Exception e)
            {
                Desktop.Log.Error("settings: couldn't read uploads", e);
            }
            Render();
        }

        public void Hidden()
        {
        }

        // Only uploads and the speed limit feed this page; Render repaints
        // everything either way.
        public void ModelChanged(string? property)
        {
            if (property is null or nameof(Desktop.AppModel.Uploads) or nameof(Desktop.AppModel.UploadLimitBytesPerSecond))
            {
                Render();
            }
        }

        private void Render()
        {
            RenderLimit();

            var failedHistory = _model.FailedUploads;
            // Failed cards are recreated on every render and hold no state.
            FailedList.Children.Clear();
            foreach (var f in failedHistory)
            {
                FailedList.Children.Add(new SettingsCard
                {
                    Glyph = "\uE783",
                    Header = f.Name,
                    Description = f.LastError ?? "Failed",
                });
            }
            FailedSection.Visibility = failedHistory.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Only non-failed records create or update rows, so a record that
            // moves to Failed while this page is up leaves the active section at
            // the next ModelChanged. The active section is bounded.
            var active = _model.Uploads
                .Where(u => u.Status != UploadStatus.Failed)
                .ToList();
            ActiveList.Children.Clear();
            var shown = new HashSet<long>();
            // With 63 non-failed uploads, only the first 50 get rows and MoreActive accounts for
            // the other 13.
            foreach (var u in active.Take(MaxActiveRows))
            {
                if (!_activeCards.TryGetValue(u.Id, out var card))
                {
                    card = new SettingsCard { Glyph = "\uE898" };
                    _activeCards[u.Id] = card;
                }
                Update(card, u);
                ActiveList.Children.Add(card);
                shown.Add(u.Id);
            }
            // The keys are copied with ToList first, because removing from the dictionary while
            // enumerating its Keys would throw.
            foreach (var gone in _activeCards.Keys.Where(id => !shown.Contains(id)).ToList())
            {
                _activeCards.Remove(gone);
            }
            // The text is set even when the list is short, but it is visible only above the cap:
            // 63 active gives "and 13 more".
            MoreActive.Text = $"and {active.Count - MaxActiveRows} more";
            MoreActive.Visibility = active.Count > MaxActiveRows ? Visibility.Visible : Visibility.Collapsed;

            ActiveSection.Visibility = active.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The placeholder shows only when both sections are empty.
            NothingText.Visibility = failedHistory.Count == 0 && active.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RenderLimit()
        {
            // Rebuild the items only when their count or the selected limit
            // no longer matches the model.
            var current = _model.UploadLimitBytesPerSecond;
            var wanted = Limits.Select(l => new ComboBoxItem
            {
                Content = l.Label,
                Tag = l.Bytes,
            }).ToList();
            // A saved limit of 2,000,000 matches no table entry, so one extra item is added for
            // it. This guarantees that the First call below finds an item whose tag equals the
            // current limit.
            if (!Limits.Any(l => l.Bytes == current))
            {
                wanted.Add(new ComboBoxItem
                {
                    Content = $"{Desktop.Formatting.Bytes(current)}/s",
                    Tag = current,
                });
            }

            // If the combo has as many items as wanted and its selected tag already equals the
            // model's limit, nothing is rebuilt, which leaves the user's open selection untouched.
            if (LimitCombo.Items.Count == wanted.Count
                && LimitCombo.SelectedItem is ComboBoxItem selected
                && selected.Tag is long selectedLimit
                && selectedLimit == current)
            {
                return;
            }

            _rendering = true;
            LimitCombo.Items.Clear();
            foreach (var item in wanted)
            {
                LimitCombo.Items.Add(item);
            }
            // Every tag is a boxed long set above, so the cast holds.
            LimitCombo.SelectedItem = wanted.First(i => (long)i.Tag! == current);
            _rendering = false;
        }

        private void Update(SettingsCard card, UploadRecord upload)
        {
            var p = _model.ProgressOf(upload.Id);
            card.Header = upload.Name;
            // Pending uploads report whether they have been tried before. Others show "Starting…"
            // until the model has progress for them, then show the bytes sent against the total.
            card.Description = upload.Status == UploadStatus.Pending
                ? (upload.Attempts > 0 ? "Waiting to retry" : "Waiting")
                : p is null ? "Starting…"
                    : $"{Desktop.Formatting.Bytes(p.BytesSent)} of {Desktop.Formatting.Bytes(p.TotalBytes)}";

            // Only uploading records get a bar, and any other status clears the card's action,
            // dropping a bar left from an earlier render.
            if (upload.Status != UploadStatus.Uploading)
            {
                card.Action = null;
                return;
            }

            // Reuse the card's existing bar across re-renders.
            if (card.Action is not ProgressBar bar)
            {
                bar = new ProgressBar { Width = 160, Maximum = 100, VerticalAlignment = VerticalAlignment.Center };
                card.Action = bar;
            }
            // Without progress data the bar spins indeterminately.
            bar.IsIndeterminate = p is null;
            // 2,500,000 of 10,000,000 bytes gives 25. A total of 0 gives 0 instead of dividing by
            // zero, and overshoot is capped at 100.
            bar.Value = p is { TotalBytes: > 0 } ? Math.Min(100, 100.0 * p.BytesSent / p.TotalBytes) : 0;
        }

        private void Limit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_rendering)
            {
                return;
            }
            // Selecting the value the model already holds is ignored, so only a real change is
            // saved.
            if (LimitCombo.SelectedItem is ComboBoxItem { Tag: long bytes } && bytes != _model.UploadLimitBytesPerSecond)
            {
                try
                {
                    _model.UploadLimitBytesPerSecond = bytes;
                }
                catch (Exception ex)
                {
                    Desktop.Log.Error("settings: couldn't save the upload limit", ex);
                    _window.Shell.ShowAlert("Couldn't change the upload speed: " + ex.Message);
                    // Back to the stored limit, which the failed save left unchanged.
                    RenderLimit();
                }
            }
        }
    }
}
