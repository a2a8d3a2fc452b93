/*
 * Rebuilds the excluded-member list from an uploaded file and syncs every member's Excluido flag
 * with it. The text and Excel loaders follow the same sequence on one context: queue removal of
 * all stored ExcluidoMI rows, parse the file into new ExcluidoMI objects, clear the flag on
 * flagged members, set it on members whose Ci matches a parsed cedula ignoring case, then save
 * once. Nothing is saved if parsing throws. ObtenerExcluidos reads back the stored cedulas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Entidades;
using NPOI.SS.UserModel;

namespace Servicios
{
    public class ExcluidosMIServices
    {
        /// <summary>
        /// One context per service instance, so the removals, additions and flag changes of a load
        /// are all pending in it until the single SaveChanges.
        /// </summary>
        private ApplicationDbContext Db { get; set; }

        public ExcluidosMIServices()
        {
            Db = new ApplicationDbContext();
        }

        /// <summary>
        /// Returns the number of cedulas parsed, which is also the number of ExcluidoMI rows added.
        /// </summary>
        public int CargarArchivoSociosExcluidosTxt(List<string> lineas)
        {
            var entidadesExcluidos = Db.Excluidos.Select(c => c);
            Db.Excluidos.RemoveRange(entidadesExcluidos);

            var excluidos = new List<ExcluidoMI>();

            // Starts at index 1, so the first line is always skipped; empty lines are skipped too.
            for (int i = 1; i < lineas.Count(); i++)
            {

                 if(!string.IsNullOrEmpty(lineas[i]))
                 { 
                // The cedula is the third comma-separated field with its double quotes removed,
                // e.g. "x","y","123" gives 123.
                var data = lineas[i].Split(',');

                // ReSharper disable once UseObjectOrCollectionInitializer
                var nuevoExcluido = new ExcluidoMI();
                nuevoExcluido.Cedula = data[2].Replace("\"", string.Empty);
                excluidos.Add(nuevoExcluido);
                }
            }

            Db.Excluidos.AddRange(excluidos);



            // Clearing first means members no longer in the file lose the flag; matched members
            // are then set back to true on the same tracked instances, so the last assignment
            // wins.
            var sociosExcluidos = Db.Socios.Where(x=>  x.Excluido);
            foreach (var s in sociosExcluidos)
            {
                s.Excluido= false;
            }

            

            var cedulasExcluidos = excluidos.Select(x => x.Cedula);
            var sociosEncontrados = Db.Socios
                .Where(x => cedulasExcluidos.Any(e => e.ToLower() == x.Ci.ToLower()));
            foreach (var s in sociosEncontrados)
            {
                s.Excluido = true;
            }
            
            Db.SaveChanges();

            int cantFilas = excluidos.Count();
            return cantFilas;
        }

        //Cargar el excel de los excluidos
        public int CargarArchivoSociosExcluidosExcel(string path)
        {
            var entidadesExcluidos = Db.Excluidos.Select(c => c);
            Db.Excluidos.RemoveRange(entidadesExcluidos);

            IWorkbook wb;
            // FileShare.ReadWrite lets the file open even while another process holds it open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                wb = WorkbookFactory.Create(stream);

            var sheet = wb.GetSheetAt(0);

            int iRow = 1;

            var row = sheet.GetRow(iRow);

            var excluidos = new List<ExcluidoMI>();
            string cedula;
            while (row != null)
            {
                var cedulaCompleta = sheet.GetRow(iRow).GetCell(0).StringCellValue;
                string[] data = cedulaCompleta.Split(',');
                // Column A either holds the cedula alone, in which case it is read as a number
                // from column C, or three comma-separated parts whose third part is the cedula,
                // e.g. "a,b,123" gives 123.
                if (data.Length == 1)
                {
                    cedula = sheet.GetRow(iRow).GetCell(2).NumericCellValue.ToString();
                }
                else if (data.Length == 3)
                {
                    cedula = data[2];
                }
                else
                {
                    // Throwing here leaves the queued removal unsaved, so the stored list is
                    // unchanged.
                    throw new ArgumentException("The row splitted by ',' should contain only 1 or 3 elements. Line: " + cedulaCompleta);
                }

                if (String.IsNullOrWhiteSpace(cedula))
                {
                    throw new ArgumentException("Cedula cannot be empty string");
                }

                var nuevoExcluido = new ExcluidoMI{ Cedula = cedula };
                excluidos.Add(nuevoExcluido);
                iRow++;
                row = sheet.GetRow(iRow);
            }

            Db.Excluidos.AddRange(excluidos);

            var sociosExcluidos = Db.Socios.Where(x => x.Excluido);

            foreach (var s in sociosExcluidos)
            {
                s.Excluido = false;
            }

            var cedulasExcluidos = excluidos.Select(x => x.Cedula);
            var sociosEncontrados = Db.Socios
                .Where(x => cedulasExcluidos.Any(e => e.ToLower() == x.Ci.ToLower()));
            foreach (var s in sociosEncontrados)
            {
                s.Excluido = true;
            }

            Db.SaveChanges();

            int cantFilas = excluidos.Count();
            return cantFilas;
        }

        public List<string> ObtenerExcluidos()
        {
            var lista = Db.Excluidos.Select(x => x.Cedula).ToList();
            return lista;
        }
    }
}
