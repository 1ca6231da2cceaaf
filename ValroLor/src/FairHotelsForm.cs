/*
 * Puts a FairHotelsView for one fair edition in a scrollable window and exposes the view's
 * controls as read-only fields. Reading the stay, searching and continuing a reservation are all
 * passed straight to the view, and the view is shut down once the form has closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor
{
  /// <summary>Hosts the hotel search view for one fair edition.</summary>
  internal sealed class FairHotelsForm : Form
  {
    private readonly FairHotelsView view;
    internal readonly TextBox City;
    internal readonly TextBox Country;
    internal readonly TextBox Children;
    internal readonly TextBox Nationality;
    internal readonly TextBox Currency;
    internal readonly DateTimePicker CheckIn;
    internal readonly DateTimePicker CheckOut;
    internal readonly NumericUpDown Adults;
    internal readonly NumericUpDown Rooms;
    internal readonly ListView Hotels;
    internal readonly Button SearchButton;
    internal readonly Button ContinueButton;
    internal readonly Button PreviousPhoto;
    internal readonly Button NextPhoto;
    internal readonly PictureBox Photo;
    internal readonly Label Status;
    internal readonly Label PhotoStatus;

    internal FairHotelsForm(FairEdition edition)
    {
      Text = L.T("hotelReserve");
      Name = "fairHotelsForm";
      ClientSize = new Size(1000, 760);
      MinimumSize = new Size(780, 620);
      // With scaling off, the 1000x760 client size stays fixed in pixels, and AutoScroll adds
      // scroll bars when the view is larger than the window.
      AutoScaleMode = AutoScaleMode.None;
      AutoScroll = true;
      ShowInTaskbar = false;

      // The view has to exist before the field assignments below, because each field reads one of
      // its members.
      view = new FairHotelsView(edition);
      Controls.Add(view);

      // Each field holds what the view's member returned during construction and is never read
      // again afterwards.
      City = view.City;
      Country = view.Country;
      Children = view.Children;
      Nationality = view.Nationality;
      Currency = view.Currency;
      CheckIn = view.CheckIn;
      CheckOut = view.CheckOut;
      Adults = view.Adults;
      Rooms = view.Rooms;
      Hotels = view.Hotels;
      SearchButton = view.SearchButton;
      ContinueButton = view.ContinueButton;
      PreviousPhoto = view.PreviousPhoto;
      NextPhoto = view.NextPhoto;
      Photo = view.Photo;
      Status = view.Status;
      PhotoStatus = view.PhotoStatus;

      // Closing the window by any means raises FormClosed, so Shutdown runs in every case.
      FormClosed += OnFormClosed;
    }

    internal FairHotelStay ReadStay()
    {
      return view.ReadStay();
    }

    internal void BeginSearch()
    {
      view.BeginSearch();
    }

    internal void ContinueReservation()
    {
      view.ContinueReservation();
    }

    private void OnFormClosed(object sender, FormClosedEventArgs e)
    {
      view.Shutdown();
    }
  }
}
