using System;
using Util;

// Usage: UtilExample.exe SETTINGS_FILE JSON_OBJECT
// Shows the settings round trip, the two JSON readers, a SecureString round trip and a card line.
class Program
{
    static void Main(string[] args)
    {
        var settings = new Settings(args[0]);
        settings.Set("LastRun", DateTime.Now.ToString("s"), saveLater: true);
        settings.Set("Json", args[1].Replace("\n", " "));
        var loaded = new Settings(args[0]);
        loaded.Load();
        foreach (var pair in loaded.Table) Console.WriteLine($"setting {pair.Key} = {pair.Value}");

        Console.WriteLine($"object: {Serializer.DeserializeObject(args[1])}");
        var dictionary = Serializer.DeserializeObjectDictionary(args[1]);
        if (dictionary == null)
            Console.WriteLine("dictionary: none");
        else
            foreach (var pair in dictionary)
                Console.WriteLine($"dictionary {pair.Key} = {pair.Value}");

        var secure = "s3cret".ToSecureString();
        Console.WriteLine($"secure string: {secure.Length} chars, back: {secure.ToInsecureString()}");

        var card = new CreditCardInfo { Number = "4111111111111111", Type = "Visa", ExpMonth = "12", ExpYear = "29" };
        Console.WriteLine($"card: {card}");
    }
}
