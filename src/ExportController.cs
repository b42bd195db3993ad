/*
 * Maps export type names to exporter constructors and runs the exporters a request asks for.
 * CreateExporters walks exportDto.ExportTypes in order, builds a new exporter for each known name
 * and calls Export, which writes its output back into the same request object; unknown names are
 * skipped without error.
 */
using System;
using System.Collections.Generic;
using DataStorage.Controller.Dtos;
using ZENVANIX.DataStorage_PCL;

namespace ZENVANIX.DataStorage
{
    public static class ExportController
    {
        /// <summary>
        /// Keys must match the names in ExportTypes exactly, case included; each lookup creates a
        /// fresh exporter for the given request.
        /// </summary>
        private static readonly Dictionary<string, Func<ExportDto, IExporter>> CreateExporter = new Dictionary<string, Func<ExportDto, IExporter>>()
        {
            {"ExportAsSqlScript", exportDto => new ExportAsSqlScript(exportDto)},
            {"ExportCustomMethodSqlScript", exportDto => new ExportCustomMethodSqlScript(exportDto)},
            {"ExportAsRawScan", exportDto => new ExportAsRawScan(exportDto)},
            {"ExportAsDb", exportDto => new ZENVANIX.DataStorage_PCL.ExportAsDb(exportDto)},
            {"ExportAsExcel", exportDto => new ExportAsExcel(exportDto)},
            {"ExportAsXml", exportDto => new ExportAsXml(exportDto)},
            {"ExportAsCloud", exportDto => new ExportAsCloud(exportDto)}
        };

        public static void CreateExporters(ExportDto exportDto)
        {
            if (exportDto == null) throw new ArgumentNullException("exportDto");
            foreach (var exportType in exportDto.ExportTypes)
            {
                var exporter = GetExporterForDto(exportType, exportDto);
                if (exporter != null)
                {
                    exporter.Export();
                }
            }   
        }

        private static IExporter GetExporterForDto(string exportType, ExportDto exportDto)
        {
            // Returns null for an unrecognised name, which CreateExporters treats as nothing to
            // run.
            return CreateExporter.ContainsKey(exportType) ? CreateExporter[exportType](exportDto) : null;
        }
    }
}
