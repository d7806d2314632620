/*
 * Runs one imported pixel operation over a set of channels with progress reporting, and lets a
 * later call cancel an earlier one. Build must run first: it stores the progress reporter that Run
 * and CancelProcess use and chains the operations through Predecessor. A static mutex serialises
 * Run across all instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.Tools
{
    [Export]
    [PartCreationPolicy( CreationPolicy.NonShared )]
    public class PixelOperations
    {
        private static readonly Mutex mutex = new Mutex();
        [ImportMany] private IEnumerable<Lazy<IPixelOperation<ROIChannel>, IOperationMetadata>> pixelOperation;

        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Volatile so the polling loop in CancelProcess sees the false written in Run's finally
        /// block.
        /// </summary>
        private volatile bool           isRunning;

        public IReportProgress ReportProgress { get; private set;}

        public void Build( List<PixelOperationName> operations, IReportProgress progress )
        {
            ReportProgress = progress;

            for ( var i = 0; i < operations.Count; i++ )
            {
                var op = GetOperation( operations[ i ] );

                if ( i > 0 )
                {
                    // Each Lazy yields one value, so for [A, B, C] B's predecessor is A and C's is
                    // B, the same objects GetOperation later returns.
                    op.Predecessor = GetOperation( operations[ i - 1 ] );
                }
            }
        }

        public void CancelProcess()
        {
            if ( cancellationTokenSource == null )
            {
                return;
            }

            ReportProgress.Show( 1, "Canceling. Please wait." );

            cancellationTokenSource.Cancel();

            // Polls in 10 ms steps until the run notices the token and its finally block clears
            // the flag.
            while ( isRunning )
            {
                Thread.Sleep( 10 );
            }

            ReportProgress.Hide();

            cancellationTokenSource.Dispose();
            cancellationTokenSource = null;
        }

        public void Run( PixelOperationName opName, IEnumerable<ROIChannel> channels )
        {
            if ( !channels.Any() )
            {
                return;
            }

            CancelProcess();

            mutex.WaitOne();

            cancellationTokenSource = new CancellationTokenSource();

            isRunning = true;

            try
            {
                ReportProgress.Show( channels.Count() );

                foreach ( var channel in channels )
                {
                    ReportProgress.SetMessage( channel.ChannelID );

                    GetOperation( opName ).Run( channel, cancellationTokenSource.Token, ReportProgress );

                    ReportProgress.IncrementProgress();
                }
            }
            finally
            {
                isRunning = false;
                ReportProgress.Hide();
                // Released in finally on the acquiring thread, as a Mutex requires, so a throwing
                // operation does not block later runs.
                mutex.ReleaseMutex();
            }
        }

        private IPixelOperation<ROIChannel> GetOperation( PixelOperationName name )
        {
            // Null when no imported operation carries this name.
            return pixelOperation.Where( x => x.Metadata.Operation == name ).Select( x => x.Value ).FirstOrDefault();
        }
    }
}
