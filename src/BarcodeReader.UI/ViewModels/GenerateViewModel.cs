/*
 * Drives a step-based QR code generator: picking a type moves Step to 2, where bound fields hold
 * the input for that type. GeneratePreview turns the chosen type's fields into a request, passes
 * it to the generator service, and moves to step 3 with the result in Preview. The save,
 * copy-image and copy-text commands act only on Preview and do nothing while it is null. Back
 * steps down but never below 1. Reset clears the type and the preview but keeps the typed field
 * values.
 */
using System;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BarcodeReader.Application.Services;
using System.Windows;

namespace BarcodeReader.UI.ViewModels;

/// <summary>
/// The multi-step "Your Own Code" generator flow:
/// <list type="number">
///   <item>Pick a content type.</item>
///   <item>Fill in the type-specific fields (step 2).</item>
///   <item>Preview the rendered QR code and re-edit (step 3).</item>
///   <item>Save / copy / (disabled) share.</item>
/// </list>
/// </summary>
public sealed partial class GenerateViewModel : ObservableObject
{
    private readonly IQrGeneratorService _qrGeneratorService;

    public GenerateViewModel(IQrGeneratorService qrGeneratorService)
    {
        _qrGeneratorService = qrGeneratorService;
        // Every string field starts empty so the non-nullable properties begin in a valid state,
        // and WiFi security defaults to "WPA".
        _step = 1;
        _url = string.Empty;
        _text = string.Empty;
        _wifiSsid = string.Empty;
        _wifiPassword = string.Empty;
        _wifiSecurity = "WPA";
        _contactName = string.Empty;
        _contactOrg = string.Empty;
        _contactPhone = string.Empty;
        _contactEmail = string.Empty;
        _emailAddress = string.Empty;
        _emailSubject = string.Empty;
        _emailBody = string.Empty;
        _phoneNumber = string.Empty;
        _smsNumber = string.Empty;
        _smsMessage = string.Empty;
        _latitude = string.Empty;
        _longitude = string.Empty;
        _eventTitle = string.Empty;
        // A new event starts now and ends one hour later, so its span is never empty or negative.
        _eventStart = DateTime.Now;
        _eventEnd = DateTime.Now.AddHours(1);
        _eventLocation = string.Empty;
    }

    // Step 1 selection
    [ObservableProperty]
    private string? _selectedType;

    // Current step of the flow
    [ObservableProperty]
    private int _step;

    /// <summary>The generated QR result for step 3.</summary>
    [ObservableProperty]
    private GeneratedQrCode? _preview;

    #region Type-specific step-2 fields

    // URL
    [ObservableProperty]
    private string _url;

    // Text
    [ObservableProperty]
    private string _text;

    // WiFi
    [ObservableProperty]
    private string _wifiSsid;
    [ObservableProperty]
    private string _wifiPassword;
    [ObservableProperty]
    private string _wifiSecurity;
    [ObservableProperty]
    private bool _wifiHidden;

    // Contact
    [ObservableProperty]
    private string _contactName;
    [ObservableProperty]
    private string _contactOrg;
    [ObservableProperty]
    private string _contactPhone;
    [ObservableProperty]
    private string _contactEmail;

    // Email
    [ObservableProperty]
    private string _emailAddress;
    [ObservableProperty]
    private string _emailSubject;
    [ObservableProperty]
    private string _emailBody;

    // Phone
    [ObservableProperty]
    private string _phoneNumber;

    // SMS
    [ObservableProperty]
    private string _smsNumber;
    [ObservableProperty]
    private string _smsMessage;

    // Location
    [ObservableProperty]
    private string _latitude;
    [ObservableProperty]
    private string _longitude;

    // Event (iCal)
    [ObservableProperty]
    private string _eventTitle;
    [ObservableProperty]
    private DateTime _eventStart;
    [ObservableProperty]
    private DateTime _eventEnd;
    [ObservableProperty]
    private string _eventLocation;

    #endregion

    [RelayCommand]
    private void SelectType(string? type)
    {
        SelectedType = type;
        Step = 2;
    }

    [RelayCommand]
    private void Back()
    {
        // Math.Max clamps the step: from 3 it goes to 2 and Preview is kept, while from 1 it would
        // become 0 and so stays at 1.
        Step = Math.Max(1, Step - 1);
    }

    [RelayCommand]
    private void Reset()
    {
        // Step-2 field values are not cleared, so choosing the same type again shows the earlier
        // input.
        SelectedType = null;
        Step = 1;
        Preview = null;
    }

    [RelayCommand]
    private void GeneratePreview()
    {
        // The keys must match the strings the view passes to SelectType, and a null or unknown
        // type gives null. Location builds a request only when both strings parse as doubles in
        // the current culture; for example, "51.5" and "-0.12" succeed, while "abc" gives null.
        // Event times are converted to UTC, and values of Local or Unspecified kind are treated as
        // local time.
        QrContentRequest? request = SelectedType switch
        {
            "url" => new UrlQrRequest(Url),
            "text" => new TextQrRequest(Text),
            "wifi" => new WifiQrRequest(WifiSsid, WifiSecurity, WifiPassword, WifiHidden),
            "contact" => new ContactQrRequest(ContactName, ContactOrg, ContactPhone, ContactEmail),
            "email" => new EmailQrRequest(EmailAddress, EmailSubject, EmailBody),
            "phone" => new PhoneQrRequest(PhoneNumber),
            "sms" => new SmsQrRequest(SmsNumber, SmsMessage),
            "location" => double.TryParse(Latitude, out double lat) && double.TryParse(Longitude, out double lon)
                ? new LocationQrRequest(lat, lon)
                : null,
            "event" => new CalendarQrRequest(EventTitle, EventStart.ToUniversalTime(), EventEnd.ToUniversalTime(), EventLocation),
            _ => null,
        };

        // With no request, the step stays at 2 and Preview keeps its previous value, with no
        // message shown.
        if (request is null) return;

        Preview = _qrGeneratorService.Generate(request);
        // Preview is set before Step, so the step-3 view already has the result when it appears.
        Step = 3;
    }

    [RelayCommand]
    private void SaveImage()
    {
        if (Preview is null) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png",
            FileName = "qr-code.png",
        };

        // ShowDialog returns a nullable bool, and only an explicit true writes the file.
        // WriteAllBytes overwrites any existing file at that path.
        if (dialog.ShowDialog() == true)
        {
            System.IO.File.WriteAllBytes(dialog.FileName, Preview.PngBytes);
        }
    }

    [RelayCommand]
    private void CopyImage()
    {
        if (Preview is null) return;

        using var ms = new System.IO.MemoryStream(Preview.PngBytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad makes the bitmap read the whole stream during EndInit, so it stays usable after
        // the using statement disposes the MemoryStream.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        Clipboard.SetImage(bitmap);
    }

    [RelayCommand]
    private void CopyLink()
    {
        if (Preview is null) return;

        // Copies the text that was encoded into the QR code, not the image.
        System.Windows.Clipboard.SetText(Preview.EncodedText);
    }

    [RelayCommand]
    private void Share()
    {
        // Unlike the other output commands, this one does not check Preview and only shows an
        // information box.
        System.Windows.MessageBox.Show(
            "Sharing to a paired device isn't available yet — LAN/Bluetooth bridging ships in a future update.",
            "Bridge not available",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
