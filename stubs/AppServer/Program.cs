// Stand-in for the application server, which can't be had here: a plain console program that
// hosts the library's IKBpGadocWCF contract on 127.0.0.1, keeps its data providers in memory and
// answers the other operations from their input.
// Start: mono AppServer.exe <port> <user>=<password> [more pairs] [inactivity limit in seconds]
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using KactusDiscovery;
using KBpGadocBD.ServiceReference;

namespace AppServer
{
    public class StandInHost : ServiceHost
    {
        public readonly IDictionary<string, string> Users;
        public readonly TimeSpan Inactivity;
        public readonly Dictionary<string, List<object>> Records = new Dictionary<string, List<object>>();
        public readonly Dictionary<string, object> Params = new Dictionary<string, object>();

        private StandInHost(IDictionary<string, string> users, TimeSpan inactivity) : base(typeof(Service))
        {
            Users = users;
            Inactivity = inactivity;
        }

        /// <summary>Opens the stand-in at net.tcp://127.0.0.1:{port}/KBpGadocWCF. A zero inactivity limit means none.</summary>
        public static StandInHost Open(int port, IDictionary<string, string> users, TimeSpan inactivity)
        {
            StandInHost host = new StandInHost(users, inactivity);
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKBpGadocWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + port + "/KBpGadocWCF");
            KnownTypesSerializerBehavior.Apply(endpoint);
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            Dictionary<string, string> users = args.Skip(1).Where(a => a.Contains("=")).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
            TimeSpan inactivity = TimeSpan.FromSeconds(args.Skip(1).Where(a => !a.Contains("=")).Select(double.Parse).FirstOrDefault());
            using (StandInHost host = Open(int.Parse(args[0]), users, inactivity))
            {
                Console.WriteLine("Listening at " + host.Description.Endpoints[0].Address.Uri + " (Enter stops it)");
                Console.ReadLine();
            }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Service : IKBpGadocWCF
    {
        private string user;
        private DateTime lastCall = DateTime.Now;

        private static StandInHost Host
        {
            get { return (StandInHost)OperationContext.Current.Host; }
        }

        /// <summary>Drops the session, as the real server does, when this call comes later than the inactivity limit.</summary>
        private void Touch()
        {
            if (Host.Inactivity > TimeSpan.Zero && DateTime.Now - lastCall > Host.Inactivity)
            {
                OperationContext.Current.Channel.Abort();
                throw new CommunicationObjectAbortedException("Sesión cerrada por inactividad");
            }
            lastCall = DateTime.Now;
        }

        private void LoggedIn()
        {
            Touch();
            if (user == null)
            {
                throw new FaultException("Sesión no iniciada");
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Touch();
            string password;
            if (pDataIN.Length >= 2 && Host.Users.TryGetValue(pDataIN[0] as string ?? "", out password) && password == pDataIN[1] as string)
            {
                user = (string)pDataIN[0];
                pDataOUT = new object[] { user };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave no válidos";
            return 1;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            LoggedIn();
            lock (Host.Records)
            {
                if (!Host.Records.ContainsKey(ProviderName))
                {
                    Host.Records[ProviderName] = new List<object>();
                }
                Host.Records[ProviderName].Add(Delta);
            }
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            LoggedIn();
            object[] records;
            lock (Host.Records)
            {
                List<object> list;
                records = Host.Records.TryGetValue(ProviderName, out list) ? list.ToArray() : new object[0];
            }
            if (Count > 0)
            {
                records = records.Take(Count).ToArray();
            }
            RecsOut = records.Length;
            return records;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            LoggedIn();
            return Data;
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            lock (Host.Records)
            {
                return string.Join(",", Host.Records.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            LoggedIn();
            lock (Host.Params)
            {
                object value;
                return Host.Params.TryGetValue(ProviderName, out value) ? value : null;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            LoggedIn();
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            LoggedIn();
            lock (Host.Params)
            {
                Host.Params[ProviderName] = Params;
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            Console.WriteLine(user + ": ActualizarSalidas " + pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma.Select(code => (object)("/programas/" + code)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            Console.WriteLine(user + ": AsignaEmpresa " + string.Join(",", pDataIN));
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            if (string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pDataOUT = new object[0];
                pStError = "Sentencia SQL vacía";
                return 1;
            }
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }
}
