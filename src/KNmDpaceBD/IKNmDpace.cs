/*
 * Declares the COM-visible contract, under a fixed GUID, for the operations that KNmDpace forwards
 * to the remote service. Parameters are typed as Object so COM clients can pass variants, which
 * the implementation casts to object arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmDpaceBD
{
    [ComVisible(true)]
    [Guid("20B658A1-1A45-4EA2-B40E-9462FBC6930E")]
    public interface IKNmDpace
    {
        void Set_Appserver(string servidor, string puerto);
        int ProgramLogin(Object p_data_in, out Object p_data_out, out  string p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, 
            string pStCodUsua, out Object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(Object pDataIN, out object pDataOUT, out string pStError);
        int DiviPol(Object pDataIn, out object pDataOut, out string pStError);

    }
}
