

/*
 * Holds one settable Filename string; the class has no other state or behaviour.
 */
namespace QuameDor
{ 
    class UploadElement
    {
        public string Filename { get; set; }
    }
}
