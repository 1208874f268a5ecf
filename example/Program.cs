// Example of Liepas2ApiClient: signs in, pings, orders a taxi with a WAV recording, writes the
// reply's spoken text to an .mp3 beside the WAV and sets the call to Completed.
// Arguments: <API address ending with /> <user> <password> <wav file> [phone number] [synthesizer code] [speed]
using Liepas2ApiService;
using Newtonsoft.Json;

if (args.Length < 4)
{
    Console.WriteLine("Argumentai: <adresas/> <vartotojas> <slaptažodis> <wav failas> [telefono numeris] [sintezatoriaus kodas] [greitis]");
    return 2;
}

try
{
    using var client = new Liepas2ApiClient(args[0], args[1], args[2]);
    await client.LoginAsync();
    Console.WriteLine("Prisijungimas prie serverio sėkmingas.");
    Console.WriteLine("Bandymas. Atsakymas: " + await client.PingAsync());

    var request = new TaxiCallRequest { PhoneNumber = args.ElementAtOrDefault(4) };
    Console.WriteLine("Siunčimas garsas ir duomenys: " + JsonConvert.SerializeObject(request));
    var response = await client.OrderTaxiAsync(request, args[3], Path.GetFileName(args[3]));
    Console.WriteLine("Gauti duomenys: " + JsonConvert.SerializeObject(response));

    if (response.TextToSpeak != null)
    {
        string mp3Path = Path.ChangeExtension(args[3], ".mp3");
        using var mp3 = File.Create(mp3Path);
        var synthesize = new SynthesizeRequest { Text = response.TextToSpeak, Speed = Convert.ToInt32(args.ElementAtOrDefault(6) ?? "100") };
        await client.SynthesizeAsync(args.ElementAtOrDefault(5) ?? "default", synthesize, mp3);
        Console.WriteLine($"Įrašyta {mp3.Length} B į {mp3Path}");
    }

    var status = new StatusChangeRequest { CallId = response.Id.Value, Status = TaxiCallStatusEnum.Completed };
    Console.WriteLine("Statuso keitimas: " + await client.ChangeStatus(status));
    return 0;
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
    return 1;
}
