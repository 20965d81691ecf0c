/*
 * Exception that carries only a message and adds no other data.
 */
using System;

namespace MiveRel.Service.Client.Common.Exceptions
{
    public class MiveRelClientException : Exception
    {
        public MiveRelClientException(string message) :
            base(message)
        {
        }
    }
}
