// Does the CloudCTI tool's part: loads the MyPhoner datasource with the settings file named by the
// first argument, then prints its fields, its total and its rows.
using System;
using System.IO;
using RUCS2017DatasourceMyPhoner;

var datasource = new TDatasourceMyPhoner();
datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine(aLevel + ": " + aMessage);
try
{
    // Initialize takes the JSON text of the settings file, not its path.
    datasource.Initialize(File.ReadAllText(args[0]), true);
}
catch (Exception E)
{
    Console.WriteLine(E.Message);
    return 1;
}
foreach (var field in datasource.Fields)
{
    Console.WriteLine(field.Identifier + " " + field.FieldType);
}
int total = datasource.Total ?? 0;
Console.WriteLine("Total: " + total);
foreach (var row in datasource.ReadRows(total))
{
    Console.WriteLine(String.Join(";", row));
}
// Failed also reports failures while reading rows.
return datasource.Failed ? 1 : 0;
