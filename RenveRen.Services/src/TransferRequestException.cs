/*
 * Adds a numeric status and an optional machine code to the message, so callers can filter with
 * when clauses, as CheckContext does for 409 with "reconciliation_required".
 */
using System;

namespace RenveRen.Services
{
    public sealed class TransferRequestException : InvalidOperationException
    {
        public int StatusCode { get; private set; }
        public string Code { get; private set; }
        public TransferRequestException(int status,string message,string code=null):base(message)
        {
            StatusCode=status;Code=code;
        }
    }
}
