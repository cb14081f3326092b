namespace IXNETRO.Library.Enums
{
    public enum RequestType
    {
        Form,
        Get,
        Post,
        /// <summary>
        /// Another name for Post: the form fields of an ajax post.
        /// </summary>
        Ajax_Request = Post
    }
}
