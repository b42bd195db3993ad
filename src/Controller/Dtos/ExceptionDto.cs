using System;
using DTOProcessor;

namespace DataStorage.Controller.Dtos
{
    /// <summary>
    /// Reports an exception caught in the back end; Message is the exception's full text.
    /// </summary>
    public class ExceptionDto : DataTransferObject
    {
        public ExceptionDto()
        {
        }

        public ExceptionDto(Exception e)
        {
            Message = e.ToString();
        }

        public string Message { get; set; }
    }
}
