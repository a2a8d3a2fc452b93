/*
 * Title and content text for a mail shown in a modal.
 */
using Entidades;

namespace Servicios.ViewModels
{
    public class ModalMailVM
    {
        public string Title { get; set; }
        public string Content { get; set; }
    }
}
