/*
 * Prints the connector's answer to the request text read from the file named by the first
 * argument.
 */
using System;
using System.IO;

Console.WriteLine(new AdventureWorksConnector.AdventureWorksConnector().ProcessRequest(File.ReadAllText(args[0])));
