/*
 * Writes a jagged float array to a tab-separated text file, one X, Y, Value line per element. It
 * is registered with MEF as the text exporter for array data, with a new instance per import. Only
 * the single-object Export overload does work; the collection overload rejects the call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Enums;
using Pelmemex.IMC.Contracts.Interfaces;

namespace Pelmemex.IMC.FileExport
{
    [Export( typeof( IFileExportStrategy ) )]
    [ExportMetadata( "FileType", FileType.Text )]
    [ExportMetadata( "DataType", ExportDataType.Array )]
    [PartCreationPolicy( CreationPolicy.NonShared )]
    public class ExportArrayToText : ExportBase
    {
        public override string Extension
        {
            get { return ".txt"; }
        }

        public override string Description
        {
            get { return "Exports Array to Text"; }
        }

        public override bool CanRescale
        {
            get { return false; }
        }

        public override void Export( IEnumerable<object> exportable, CancellationToken cancelToken, IReportProgress progressReport )
        {
            throw new NotSupportedException();
        }

        public override void Export( object exportable )
        {
            // Any input that is not a float[][] makes the method return without creating or
            // touching the file.
            var data = exportable as float[][];

            if ( data == null )
            {
                return;
            }

            try
            {
                var height = data.GetLength( 0 );
                // Width is taken from the first row only, so every row is read as if it had that
                // length. An empty outer array throws here and ends in the error message below.
                var width  = data[ 0 ].GetLength( 0 );

                using ( var fs = new FileStream( Filename, FileMode.Create, FileAccess.Write ) )
                {
                    using ( var sw = new StreamWriter( fs ) )
                    {
                        sw.WriteLine( "X\tY\tValue" );

                        for ( var row = 0; row < height; row++ )
                        {
                            for ( var column = 0; column < width; column++ )
                            {
                                // Column goes in the X field and row in Y. For a 2-row, 3-column
                                // array, the lines after the header run 0 0, 1 0, 2 0, 0 1, 1 1, 2
                                // 1.
                                sw.WriteLine( "{0}\t{1}\t{2}", column, row, data[ row ][ column ] );
                            }
                        }
                    }
                }
            }
            catch ( Exception exception )
            {
                // Any failure while sizing or writing, including file errors, is shown to the user
                // instead of reaching the caller.
                MessageService.ShowMessage( exception.Message, "Error exporting", MessageButtons.OK, MessageIcon.Error );
            }
        }
    }
}
