/*
 * Shows a small dialog that asks for a display name, a star rating and a comment, and checks them
 * with Review.Problem. On Send it posts the review to the api/review address under
 * ProductInfo.Website, together with the license key, the instance id and the current version. A
 * failure leaves the dialog open so the user can try again. A review that was sent, or one the
 * server already had, sets Done, thanks the user and closes the dialog with OK.
 */
using LayoutKeeper.Core;

namespace LayoutKeeper.App;

/// <summary>A review under a paid license: the name to show, a rating from 1 to 5 and a few words.</summary>
internal sealed class ReviewForm : SmallDialog
{
    private static Uri Endpoint() => new(ProductInfo.Website, "api/review");

    /// <summary>The review is in: sent now, or the server already had one for this license.</summary>
    public bool Done { get; private set; }

    public ReviewForm(string licenseKey, string instanceId, string? customerName) : base(L.T("Leave a Review"))
    {
        AddText(L.T("Name to show:"));
        var name = AddBox(Review.DisplayName(customerName ?? ""), L.T("Name"));
        name.MaxLength = Review.MaxName;
        AddText(L.T("Rating:"));
        var rating = new ThemedCombo { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(0, 2, 0, 6) };
        // Listed from five stars down, so the rating is 5 minus the selected index: index 0 gives
        // 5 and index 4 gives 1.
        rating.Items.AddRange(["★★★★★", "★★★★", "★★★", "★★", "★"]);
        rating.SelectedIndex = 0;
        Body.Controls.Add(rating);
        AddText(L.T("Your review:"));
        var comment = new TextBox { Multiline = true, Width = 420, Height = 100, MaxLength = Review.MaxComment, ScrollBars = ScrollBars.Vertical, AccessibleName = "Review", Margin = new Padding(0, 2, 0, 6) };
        Body.Controls.Add(comment);
        var status = AddText("");

        var send = AddButton(L.T("Send"), primary: true);
        CancelButton = AddButton(L.T("Cancel"), DialogResult.Cancel);
        send.Click += async (_, _) =>
        {
            // The first item is five stars.
            var review = new Review(name.Text, 5 - rating.SelectedIndex, comment.Text);
            if (review.Problem() is { } problem)
            {
                status.Text = problem;
                return;
            }
            // Send is disabled while the request runs so that a second click can't start another
            // request.
            send.Enabled = false;
            status.Text = L.T("Sending...");
            ReviewSendResult result;
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                result = await review.SendAsync(http, Endpoint(), licenseKey, instanceId, UpdateFlow.Current.ToString(3));
            }
            // The dialog may have been closed during the await, and its controls are not touched
            // after that.
            if (IsDisposed)
            {
                return;
            }
            if (result == ReviewSendResult.Failed)
            {
                status.Text = L.T("Your review couldn't be sent. Check the internet connection and try again.");
                send.Enabled = true;
                return;
            }
            Done = true;
            ThemedMessage.Show(this, result == ReviewSendResult.Sent
                ? L.T("Thank you for your review!") : L.T("You've already left a review with this license. Thank you!"),
                L.T("Leave a Review"));
            DialogResult = DialogResult.OK;
            Close();
        };
        Finish();
    }
}
