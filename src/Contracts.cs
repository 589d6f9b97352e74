using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KBpGadocBD
{
    [ComVisible(true), Guid("752D5E7E-9A8B-4F81-8BD2-F9DDAA2BAE11")]
    public interface IKactusBridge
    {
        void Set_Appserver(string server, string service);

        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    namespace ServiceReference
    {
        [GeneratedCode("System.ServiceModel", "4.0.0.0"), ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKBpGadocWCF", SessionMode = SessionMode.Required)]
        public interface IKBpGadocWCF
        {
            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKBpGadocWCF/AS_ApplyUpdatesResponse"), ServiceKnownType(typeof(object[]))]
            object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AS_GetRecords", ReplyAction = "http://kactus/IKBpGadocWCF/AS_GetRecordsResponse"), ServiceKnownType(typeof(object[]))]
            object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AS_DataRequest", ReplyAction = "http://kactus/IKBpGadocWCF/AS_DataRequestResponse"), ServiceKnownType(typeof(object[]))]
            object AS_DataRequest(string ProviderName, object[] Data);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKBpGadocWCF/AS_GetProviderNamesResponse")]
            object AS_GetProviderNames();

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AS_GetParams", ReplyAction = "http://kactus/IKBpGadocWCF/AS_GetParamsResponse"), ServiceKnownType(typeof(object[]))]
            object AS_GetParams(string ProviderName, ref object OwnerData);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AS_RowRequest", ReplyAction = "http://kactus/IKBpGadocWCF/AS_RowRequestResponse"), ServiceKnownType(typeof(object[]))]
            object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AS_Execute", ReplyAction = "http://kactus/IKBpGadocWCF/AS_ExecuteResponse"), ServiceKnownType(typeof(object[]))]
            void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/ProgramLogin", ReplyAction = "http://kactus/IKBpGadocWCF/ProgramLoginResponse"), ServiceKnownType(typeof(object[]))]
            int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/Generic", ReplyAction = "http://kactus/IKBpGadocWCF/GenericResponse"), ServiceKnownType(typeof(object[]))]
            int Generic(object[] pDataIN, out object[] pDataOUT);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKBpGadocWCF/BuscarFechaServidorResponse")]
            DateTime BuscarFechaServidor();

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKBpGadocWCF/ActualizarSalidasResponse")]
            void ActualizarSalidas(string pStCodProg);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKBpGadocWCF/BuscarPathProgramaArregloResponse"), ServiceKnownType(typeof(object[]))]
            void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/GenerarRMT", ReplyAction = "http://kactus/IKBpGadocWCF/GenerarRMTResponse"), ServiceKnownType(typeof(object[]))]
            int GenerarRMT(object[] pDataIN);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKBpGadocWCF/AsignaEmpresaResponse"), ServiceKnownType(typeof(object[]))]
            void AsignaEmpresa(object[] pDataIN);

            [OperationContract(Action = "http://kactus/IKBpGadocWCF/EjecutarSQL", ReplyAction = "http://kactus/IKBpGadocWCF/EjecutarSQLResponse"), ServiceKnownType(typeof(object[]))]
            int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
        }
    }
}
