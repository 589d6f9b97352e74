// Plays the legacy COM client, which has no COM to run on here.
// Usage: mono Example.exe <server host:port> <service name> <user> <password>
using System;
using KBpGadocBD;
using Midas;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // One KBpGadoc object serves as both IKactusBridge and IAppServer, so the login made
            // through kactus also covers the calls made through appServer.
            KBpGadoc bridge = new KBpGadoc();
            IKactusBridge kactus = bridge;
            IAppServer appServer = bridge;
            // Per the usage line, args[0] is the server as host:port and args[1] the service name.
            // With fewer than four arguments, the program throws IndexOutOfRangeException here or
            // at the login.
            kactus.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            int login = kactus.ProgramLogin(new object[] { args[2], args[3] }, out dataOut, out error);
            Console.WriteLine("ProgramLogin: " + login);
            // Any nonzero result counts as a failed login: the error text is printed and the
            // bridge is disposed before returning.
            if (login != 0)
            {
                Console.WriteLine(error);
                bridge.Dispose();
                return;
            }

            object ownerData = null;
            int errorCount;
            appServer.AS_ApplyUpdates("Empleados", new object[] { 1, "Ana" }, 0, out errorCount, ref ownerData);
            appServer.AS_ApplyUpdates("Empleados", new object[] { 2, "Luis" }, 0, out errorCount, ref ownerData);
            int recsOut;
            object parameters = DBNull.Value;
            // The result and each record in it are cast to object[], so a result of any other
            // shape ends the program with InvalidCastException.
            object[] records = (object[])appServer.AS_GetRecords("Empleados", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + recsOut + " records");
            foreach (object record in records)
            {
                Console.WriteLine("  " + string.Join(", ", (object[])record));
            }
            Console.WriteLine("AS_GetProviderNames: " + appServer.AS_GetProviderNames());

            Console.WriteLine("BuscarFechaServidor: " + kactus.BuscarFechaServidor());
            int sql = kactus.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error);
            Console.WriteLine("EjecutarSQL: " + sql + " " + string.Join(", ", (object[])dataOut) + error);
            bridge.Dispose();
        }
    }
}
