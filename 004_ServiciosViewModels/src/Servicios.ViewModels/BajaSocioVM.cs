/*
 * Pairs an Id with a TipoInactividad motivo; both start at their type defaults.
 */
using Entidades;
using System;

namespace Servicios.ViewModels
{
    public class BajaSocioVM
    {
        public Guid Id { get; set; }

        public TipoInactividad motivo { get; set; }

        public BajaSocioVM()
        {
        }
    }
}
