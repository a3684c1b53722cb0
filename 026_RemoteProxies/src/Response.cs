/*
 * Result types for remote calls: a status with IsSuccess, and a generic form that adds the reply
 * data and can be built from a YMQ request result.
 */
using System;
using Ymq;

namespace RemoteProxies
{
    public class Response
    {
        public ResponseStatus Status { get; protected set; }
        public bool IsSuccess => Status == ResponseStatus.Succeeded;

        public Response(ResponseStatus status = ResponseStatus.Succeeded)
        {
            Status = status;
        }
    }

    public class Response<TReply> : Response
    {
        /// <summary>
        /// Shared by every caller for the two failure outcomes; Data is default(TReply), so null
        /// for reference types.
        /// </summary>
        internal static readonly Response<TReply> CouldNotSend = new Response<TReply>(default(TReply), ResponseStatus.CouldNotSend);
        internal static readonly Response<TReply> Failed = new Response<TReply>(default(TReply), ResponseStatus.Failed);

        public TReply Data { get; }

        public Response(TReply data, ResponseStatus responseStatus = ResponseStatus.Succeeded) : base(responseStatus)
        {
            Data = data;
        }

        /// <summary>
        /// A YMQ result name with no ResponseStatus counterpart makes Enum.Parse throw an
        /// ArgumentException.
        /// </summary>
        public Response(Request<TReply> request) : base(ResponseStatus.Succeeded)
        {
            // Success and an expired timeout have their own names on the YMQ side; the other YMQ
            // result names are mapped to ResponseStatus case-insensitively.
            Status = request.Result == RequestResult.Success ? ResponseStatus.Succeeded
                : request.Result == RequestResult.TimeoutExpired ? ResponseStatus.CouldNotReply
                : (ResponseStatus)Enum.Parse(typeof (ResponseStatus), request.Result.ToString(), true);
            Data = request.Reply;
        }
    }
}
