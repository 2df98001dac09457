/*
 * Holds an upload-URL response: the target url, whether the upload is direct or multipart with a
 * chunk size, and string maps of form fields, headers and blob metadata.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;


namespace JalveVo
{
    class GetUploadUrlResponse
    {
        public Boolean directUpload { get; set; }
        public string url { get; set; }
        public Boolean multipart { get; set; }
        public int chunk_size { get; set; }
        public Dictionary<string, string> fields { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public Dictionary<string, string> azs_blob_meta { get; set; }
    }
}
