/*
 * The library's example: builds a Reader on the folder given first on the command line, prints
 * each tag read during a sale, then confirms the tags given after the folder and lists the files
 * that Confirm wrote. Usage: dotnet run --project example -- <reader-folder/> [tag ...]
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ZALVETIA.Reader;

var folder = args[0];
var tags = args.Skip(1).ToArray();
var before = Directory.GetFiles(folder);

var reader = new ReaderBuilder().Build(folder);
Console.WriteLine($"Build: {reader != null}");
reader.TagRead += (sender, item) => Console.WriteLine($"Item: {item.Tagid} {item.SKU} {item.TimeSeen:o}");

Console.WriteLine($"StartSale: {reader.StartSale()}");
Thread.Sleep(3000);
Console.WriteLine($"Confirm: {reader.Confirm(string.Join(";", tags))}");
foreach (var file in Directory.GetFiles(folder).Except(before))
{
    Console.WriteLine($"Written: {file}");
}
reader.Dispose();
