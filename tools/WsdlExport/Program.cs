/*
 * Reflects a web service class, loaded by name from an assembly, into a WSDL description for the
 * given URL and writes it to a file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web.Services.Description;

// Usage: WsdlExport <service assembly> <service class> <url> <output .wsdl>
class Program
{
    static void Main(string[] args)
    {
        Type type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
        ServiceDescriptionReflector reflector = new ServiceDescriptionReflector();
        reflector.Reflect(type, args[2]);
        ServiceDescription description = reflector.ServiceDescriptions[0];
        foreach (System.Xml.Schema.XmlSchema schema in reflector.Schemas)
        {
            // Adds each schema not yet present, so the written WSDL carries every reflected type.
            if (!description.Types.Schemas.Contains(schema))
                description.Types.Schemas.Add(schema);
        }
        using (StreamWriter writer = new StreamWriter(args[3]))
        {
            description.Write(writer);
        }
    }
}
