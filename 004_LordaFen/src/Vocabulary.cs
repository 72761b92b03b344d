/// <summary>
/// The fixed words of the image-tool and keyword requests: JSON keys and log texts stand as their
/// own name; the HTTP method, header and media types as the protocol spells them.
/// </summary>
internal static class Vocabulary
{
    public const string POST = "POST";
    public const string content_type = "Content-Type";
    public const string application_json = "application/json";
    public const string image_jpeg = "image/jpeg";

    public const string url = "url";
    public const string image = "image";
    public const string file = "file";
    public const string type = "type";
    public const string success = "success";
    public const string err_msg = "err_msg";
    public const string error_code = "error_code";
    public const string keyword = "keyword";

    public const string upload_start = "upload_start";
    public const string upload_response = "upload_response";
    public const string submit_body = "submit_body";
    public const string submit_response = "submit_response";
    public const string submit_failure = "submit_failure";
    public const string task_complete_download = "task_complete_download";
    public const string image_path_not_exists_upload = "image_path_not_exists_upload";
    public const string no_image_upload_response = "no_image_upload_response";
    public const string no_image_submit_response = "no_image_submit_response";
    public const string no_task_id_submit_response = "no_task_id_submit_response";
    public const string no_download_url_submit = "no_download_url_submit";
}
