using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrarel.Access.Backups;
using Dalrarel.Access.Reports;
using Dalrarel.Access.Transfers;

namespace RenveRen.Services
{
    /// <summary>
    /// Port used by BasculaSerial; DatosDisponibles is raised whenever bytes can be read.
    /// </summary>
    public interface IBasculaSerialTransport : IDisposable
    {
        event EventHandler DatosDisponibles;
        bool IsOpen { get; }
        string PortName { get; }
        void Open();
        string ReadExisting();
        void Write(string texto);
    }

    public interface IReportIdentity
    {
        bool Exists { get; }
        void Create();
        string Modulus { get; }
        string Exponent { get; }
        string ClientId { get; }
        string InstallationId { get; }
        SignedRequest Sign<T>(string operation, T payload);
    }

    public interface ITransferClient
    {
        Task<TransferReply> RequestAsync(string route, string token, object data, string epoch = null, CancellationToken cancellation = default(CancellationToken));
    }

    public interface IAccountServicesFlow
    {
        AccountServicesDefaults Defaults();
        AccountServicesPreparation Prepare(EmailServicesSetupDraft choices, string localPassword, string authorizationPin);
        Task<CloudReply> Start(AccountServicesPreparation prepared, string mode, string password, string confirmation);
        Task<AccountServicesResult> Confirm(AccountServicesPreparation prepared, string operationId, string code);
        Task<AccountServicesResult> Retry(AccountServicesPreparation prepared);
    }

    public interface IAccountBranchServicesFlow
    {
        Task<AccountServicesResult> SelectBusiness(AccountServicesPreparation prepared, string businessId, bool createNew);
    }
}
