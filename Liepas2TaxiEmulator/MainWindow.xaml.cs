/*
 * Drives a test conversation with a remote taxi-call API. Login_Click creates the client, and the
 * other API handlers depend on it having run first. Recording writes 16 kHz, 16-bit mono
 * microphone audio to a timestamped file under Wav. SendWaveToServer_Click uploads that file
 * together with the request fields; if the reply has text to speak, it is synthesized to MP3 in
 * memory and played, and if it carries order data, random car details are prepared for the next
 * request. The handlers share state through fields, and each step is logged with a time stamp in
 * loggingTextBlock.
 */
using Liepas2ApiService;
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Liepas2TaxiEmulator;

public partial class MainWindow : Window
{
    /// <summary>
    /// A non-null value means a recording is in progress; waveIn_RecordingStopped resets it to null
    /// so the next start builds a fresh recorder.
    /// </summary>
    private WaveIn waveIn;
    private BufferedWaveProvider waveProvider;
    private WaveOut waveOut;
    private WaveFileWriter waveFile;
    /// <summary>
    /// Holds a bare file name relative to the Wav folder; SendWaveToServer_Click uses it both as
    /// the upload path and as the upload name.
    /// </summary>
    private string lastWaveFileName;

    private Liepas2ApiClient client;
    private string apiUrl;
    /// <summary>
    /// These four follow-up values are sent back only while the last response asks for a client
    /// reply; otherwise SendWaveToServer_Click clears them first.
    /// </summary>
    private string carType;
    private string carNumber;
    private bool? isCarFound;
    private DateTime? carPickupDateTime;

    /// <summary>
    /// Null before the first send and after a cancel or complete, which makes the next send start a
    /// new call.
    /// </summary>
    private TaxiCallResponse lastResponse;
    /// <summary>
    /// Holds the synthesized MP3 that playback reads from, so it stays open until
    /// wavePlayer_PlaybackStopped disposes it.
    /// </summary>
    private MemoryStream lastReceivedAudioStream = null;

    /// <summary>
    /// True while the log view should follow new lines; ScrollViewer_ScrollChanged turns it off
    /// when the user scrolls away from the bottom.
    /// </summary>
    private bool AutoScroll = true;

    public MainWindow()
    {
        InitializeComponent();
        // The dispatcher handler marks UI-thread exceptions as handled so the window keeps
        // running, while the AppDomain handler only logs the message.
        Dispatcher.UnhandledException += Dispatcher_UnhandledException;
        AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
        // The recording path below depends on this folder; the call does nothing if it already
        // exists.
        Directory.CreateDirectory("Wav");
        LogMessage("Laukiama prisijungimo");
    }

    void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogMessage(e.Exception.Message);
        e.Handled = true;
    }

    private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
    {
        LogMessage((e.ExceptionObject as Exception).Message);
    }

    private void StartListeningToMicrophone_Click(object sender, RoutedEventArgs e)
    {
        startListeningToMicrophoneButton.IsEnabled = false;
        stopListeningToMicrophoneButton.IsEnabled = true;
        sendWaveToServer.IsEnabled = false;

        LogMessage("Įrašymas pradėtas");

        // A second start while recording only toggles the buttons and keeps the existing recorder.
        if (waveIn != null)
        {
            return;
        }

        waveIn = new WaveIn();
        // At 16000 samples/s, 2 bytes per sample and one channel, each 100 ms buffer holds 3200
        // bytes.
        waveIn.BufferMilliseconds = 100;
        waveIn.WaveFormat = new WaveFormat(16000, 16, 1);
        waveIn.RecordingStopped += waveIn_RecordingStopped;
        waveIn.DataAvailable += waveIn_DataAvailable;
        lastWaveFileName = DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss") + ".wav";
        waveFile = new WaveFileWriter("Wav\\" + lastWaveFileName, waveIn.WaveFormat);

        waveIn.StartRecording();
    }

    private void PlayAudio(Mp3FileReader reader)
    {
        LogMessage("Grojimas pradėtas");

        waveOut = new WaveOut();
        waveOut.Init(reader);
        waveOut.PlaybackStopped += wavePlayer_PlaybackStopped;
        waveOut.Play();
    }

    private void waveIn_DataAvailable(object sender, WaveInEventArgs e)
    {
        if (waveFile != null)
        {
            // Only e.BytesRecorded bytes are valid, because the buffer can be larger than the data
            // in it.
            waveFile.Write(e.Buffer, 0, e.BytesRecorded);
            waveFile.Flush();
        }
    }

    private void waveIn_RecordingStopped(object sender, StoppedEventArgs e)
    {
        // Stops any reply playback when the recording ends.
        if (waveOut != null)
        {
            waveOut.Stop();
        }

        if (waveIn != null)
        {
            waveIn.Dispose();
            waveIn = null;
        }

        waveProvider = null;
        waveFile.Dispose();

        LogMessage("Įrašymas baigtas");
    }

    private void wavePlayer_PlaybackStopped(object sender, StoppedEventArgs e)
    {
        if (waveOut != null)
        {
            waveOut.Dispose();
            waveOut = null;
        }

        if (lastReceivedAudioStream != null)
        {
            lastReceivedAudioStream.Dispose();
            lastReceivedAudioStream = null;
        }

        LogMessage("Grojimas baigtas");
    }

    private void StopListeningToMicrophone_Click(object sender, RoutedEventArgs e)
    {
        startListeningToMicrophoneButton.IsEnabled = true;
        stopListeningToMicrophoneButton.IsEnabled = false;
        sendWaveToServer.IsEnabled = true;
        // StopRecording raises RecordingStopped, and that handler disposes the recorder and the
        // file.
        waveIn.StopRecording();
    }

    private async void SendWaveToServer_Click(object sender, RoutedEventArgs e)
    {
        // The previous follow-up values are kept only when the server is waiting for the client's
        // answer to the same call.
        if (lastResponse == null || !lastResponse.IsResponseFromClientNeeded)
        {
            carType = null;
            carNumber = null;

            isCarFound = null;
            carPickupDateTime = null;
        }

        // Id comes from callIdTb when continuing an existing order, from lastResponse while a
        // reply is pending, and is null otherwise. Convert.ToInt32 throws on non-numeric text, and
        // the dispatcher handler logs it.
        var request = new TaxiCallRequest()
        {
            IsNewCallForExistingOrder = isOrderExisting.IsChecked == true,
            Id = isOrderExisting.IsChecked == true ? Convert.ToInt32(callIdTb.Text) : lastResponse == null || !lastResponse.IsResponseFromClientNeeded ? null : lastResponse.Id,
            CarType = carType,
            CarNumber = carNumber,
            IsCarFound = isCarFound,
            CarArrivalDateTime = carPickupDateTime,
            IsTaxiRevokingSuccessful = isRevokingSuccessful.IsChecked == true,
            PhoneNumber = phoneNumberText.Text
        };

        LogMessage("Siunčimas garsas ir duomenys: " + JsonConvert.SerializeObject(request));
        // Uploads the most recently recorded file, so a recording must have run first.
        lastResponse = await client.OrderTaxiAsync(request, "Wav\\" + lastWaveFileName, lastWaveFileName);
        // The shown id is what the cancel and complete buttons send.
        callIdTb.Text = lastResponse.Id.ToString();

        LogMessage("Gauti duomenys: " + JsonConvert.SerializeObject(lastResponse));

        if (lastResponse.TextToSpeak != null)
        {
            lastReceivedAudioStream = new MemoryStream();
            await client.SynthesizeAsync(synthesizerCodeText.Text, new SynthesizeRequest { Speed = Convert.ToInt32(synthesizerSpeedText.Text), Text = lastResponse.TextToSpeak }, lastReceivedAudioStream);
            PlayAudio(new Mp3FileReader(lastReceivedAudioStream));
        }
        // Simulates a dispatched car after one second. For example, PickupAfterMinutes = 5 gives
        // an arrival time of now plus 6 minutes.
        if (lastResponse.OrderData != null)
        {
            await Task.Delay(1 * 1000);

            var CarTypes = new[] { "Raudonas Prius", "Juoda Tojota Korola", "Žalias Leksus" };
            var NumberPlates = new[] { "K E B 256", "C D E 153", "L U A 987", "Z U R 051" };

            var rand = new Random();

            carType = CarTypes[rand.Next(CarTypes.Length)];
            carNumber = NumberPlates[rand.Next(NumberPlates.Length)];

            isCarFound = true;
            carPickupDateTime = DateTime.Now.AddMinutes(lastResponse.OrderData.PickupAfterMinutes + 1);
        }

        isOrderExisting.IsChecked = false;


    }

    private void UrlText_TextChanged(object sender, TextChangedEventArgs e)
    {

    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        // A new client is created on every login, using the current URL and credentials.
        client = new Liepas2ApiClient(urlText.Text, usernameText.Text, passwordText.Text);
        apiUrl = urlText.Text;
        await client.LoginAsync();

        login.IsEnabled = false;
        startListeningToMicrophoneButton.IsEnabled = true;
        ping.IsEnabled = true;

        LogMessage("Prisijungimas prie serverio sėkmingas.");
    }

    private void LogMessage(string message)
    {
        loggingTextBlock.Text += $"{DateTime.Now.ToString("HH:mm:ss")} {message}{Environment.NewLine}";
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        LogMessage("Bandymas. Atsakymas: " + await client.PingAsync());
    }

    private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // An unchanged extent means the user scrolled; being at the very bottom turns auto-scroll
        // back on.
        if (e.ExtentHeightChange == 0)
        {
            if (((ScrollViewer)sender).VerticalOffset == ((ScrollViewer)sender).ScrollableHeight)
            {
                AutoScroll = true;
            }
            else
            {
                AutoScroll = false;
            }
        }

        // New content extends the extent, so the view jumps to the end only while auto-scroll is
        // on.
        if (AutoScroll && e.ExtentHeightChange != 0)
        {
            ((ScrollViewer)sender).ScrollToVerticalOffset(((ScrollViewer)sender).ExtentHeight);
        }
    }

    private void RequestText_TextChanged(object sender, TextChangedEventArgs e)
    {

    }

    private async void cancelCallBtn_Click(object sender, RoutedEventArgs e)
    {
        var request = new StatusChangeRequest() { CallId = Convert.ToInt32(callIdTb.Text), Status = TaxiCallStatusEnum.Cancelled };
        var response = await client.ChangeStatus(request);
        // Clearing the state here means the next send starts a fresh call instead of continuing
        // this one.
        lastResponse = null;
        callIdTb.Text = "";
        LogMessage("Statuso keitimas: " + response);
    }

    private async void completeCallBtn_Click(object sender, RoutedEventArgs e)
    {
        var request = new StatusChangeRequest() { CallId = Convert.ToInt32(callIdTb.Text), Status = TaxiCallStatusEnum.Completed };
        var response = await client.ChangeStatus(request);
        lastResponse = null;
        callIdTb.Text = "";
        LogMessage("Statuso keitimas: " + response);
    }

    private void IsOrderExisting_Checked(object sender, RoutedEventArgs e)
    {

    }
}
