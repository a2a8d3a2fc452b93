/*
 * Checks through integer result codes how MailDeudoresServices validates the day ranges of
 * debt-mail definitions. Each service call uses a new instance, so every assertion reads what was
 * stored in the test database.
 */
using Entidades;
using Servicios;
using Servicios.ViewModels;
using System;
using System.Linq;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>Debt-mail definitions: the day ranges may not overlap (code 1) and min may not exceed max (code 2).</summary>
    public class MailDeudoresTests : TestDb
    {
        /// <summary>
        /// Days go in as strings, the form the service receives them in. The subject includes min,
        /// so each definition differs.
        /// </summary>
        private static DefinicionMailDeudoresVM Definicion(int min, int max, Guid id = default(Guid)) =>
            new DefinicionMailDeudoresVM { Id = id, DiasMinimo = min.ToString(), DiasMaximo = max.ToString(), Asunto = "Deuda " + min };

        [Theory]
        [InlineData(20, 40, 1)] // empieza dentro de 10-30
        [InlineData(1, 15, 1)]  // termina dentro
        [InlineData(5, 50, 1)]  // la cubre
        [InlineData(31, 60, 0)]
        [InlineData(70, 65, 2)]
        public void Crear_CodigosDeSuperposicion(int min, int max, int codigo)
        {
            Assert.Equal(0, new MailDeudoresServices().CreateDefinition(Definicion(10, 30)));

            Assert.Equal(codigo, new MailDeudoresServices().CreateDefinition(Definicion(min, max)));
            // When both creates succeed the count is 3, and 2 otherwise. So one definition is
            // already in the database before the test adds 10–30.
            Assert.Equal(codigo == 0 ? 3 : 2, new MailDeudoresServices().GetAllDefinitions().Count);
        }

        [Fact]
        public void Editar_SeComparaConLasOtrasDefiniciones()
        {
            var s = new MailDeudoresServices();
            s.CreateDefinition(Definicion(10, 30));
            s.CreateDefinition(Definicion(40, 60));
            var id = new MailDeudoresServices().GetAllDefinitions().Single(x => x.DiasMinimo == 10).Id;

            // The 5–35 edit overlaps only the definition's own old range, so the edited row is
            // left out of the check. 5–45 reaches into 40–60.
            Assert.Equal(0, new MailDeudoresServices().EditDefinition(Definicion(5, 35, id))); // se superpone solo consigo misma
            Assert.Equal(1, new MailDeudoresServices().EditDefinition(Definicion(5, 45, id)));
            Assert.Equal(2, new MailDeudoresServices().EditDefinition(Definicion(35, 20, id)));
            var d = new MailDeudoresServices().GetDefinition(id);
            // Both rejected edits leave the values of the last accepted one.
            Assert.Equal(new[] { 5, 35 }, new[] { d.DiasMinimo, d.DiasMaximo });
        }
    }
}
