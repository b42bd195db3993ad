using System;
using System.Net.Http;
using System.Text;
using DTOProcessor;
using NServiceKit.Text;

namespace DataStorage.Controller.ServiceInterfaces
{
    /// <summary>
    /// Posts DTOs to the bus controller of another back end over HTTP.
    /// </summary>
    public static class Utilities
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Base address of the back end the next post on this thread goes to. Kept per thread, so each
        /// caller's post goes where that caller set it.
        /// </summary>
        [ThreadStatic] public static string LocationToSend;

        /// <summary>
        /// Posts the DTO as JSON to LocationToSend + route and returns the reply body; on failure it
        /// returns the exception's text instead of throwing.
        /// </summary>
        public static string PostToBusController<T>(T dto, string route) where T : IDataTransferObject
        {
            try
            {
                var content = new StringContent(JsonSerializer.SerializeToString(dto), Encoding.UTF8, "application/json");
                var response = Client.PostAsync(LocationToSend + route, content).GetAwaiter().GetResult();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }
    }
}
