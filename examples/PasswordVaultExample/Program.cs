using System;
using Alvolia.Manager;

// Opens (creating) the password vault with PASSWORD, sets the rescue e-mail, question and answer,
// adds categories and records, moves one record to the bin, prints the category tree with its
// counts and every record as CSV, closes (writing the rescue trailer and the backup), reads the
// rescue data back, changes the password to NEW_PASSWORD and reopens with each password.
class Program
{
    static void Main(string[] args)
    {
        string password = args[0], newPassword = args[1];
        var vault = new DatabaseDriver(new[] { "General", "Web" }, "Deleted", "Deleted items");
        var opened = vault.Open(password);
        Console.WriteLine("open: {0} ({1})", opened, DatabaseDriver.DatabaseFile);
        if (!opened)
            return;
        vault.RescueEmail = "me@example.com";
        vault.Question = "First pet?";
        vault.Answer = "Rex";

        int work = vault.AddCategory("Work", "work logins", 0);
        int mail = vault.AddCategory("Mail", "mail accounts", work);
        vault.AddRecord(work, "Intranet", "bob", "bob@corp.example", "s3cret", "https://intranet.example", "desk", "user", "pass");
        vault.AddRecord(mail, "Webmail", "bob.m", "bob@mail.example", "m41l", "https://mail.example", "", "login", "pwd");
        vault.AddRecord(1, "Forum", "bobby", "bob@forum.example", "f0rum", "https://forum.example", "old", "u", "p");
        vault.MoveRecordToBin(vault.GetLastRecord().Id);

        foreach (var category in vault.GetCategoryList())
            if (category.ParentId == 0)
                PrintTree(vault, vault.GetCategory(category.Id) ?? category, "");
        Console.WriteLine("records: {0}, in the bin: {1}", vault.GetTotalRecordCount(), vault.GetRecordCount(vault.DeletedID));
        vault.BeginRecordRead();
        while (vault.GetNextRecord())
            Console.WriteLine("csv: " + vault.CurrentRecord.ToCsvString(vault.GetCategoryList()));
        vault.Close();

        DatabaseDriver.ReadRescueData(out _, out var email, out var question, out var answer, false);
        Console.WriteLine("rescue: {0} / {1} / {2}", email, question, answer);

        vault.ChangePassword(newPassword, password);
        Console.WriteLine("open with the old password: {0}", vault.Open(password));
        Console.WriteLine("open with the new password: {0}, records: {1}", vault.Open(newPassword), vault.GetTotalRecordCount());
        vault.Close();
    }

    static void PrintTree(DatabaseDriver vault, Category category, string indent)
    {
        Console.WriteLine("{0}{1} (#{2}): {3} records, {4} with subcategories{5}", indent, category.Name, category.Id,
            vault.GetRecordCount(category.Id), vault.GetRecordCount(category, true), vault.IsDeleted(category.Id) ? ", bin" : "");
        foreach (var child in category.Children)
            PrintTree(vault, child, indent + "  ");
    }
}
