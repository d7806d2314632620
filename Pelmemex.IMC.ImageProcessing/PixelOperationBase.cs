/*
 * Base for chained pixel operations. The operations here each call Run on Predecessor before doing
 * their own work, so a chain runs from its first link to its last on the same channel. MEF fills
 * in the two shared helper fields.
 */
using System.ComponentModel.Composition;
using Pelmemex.IMC.Contracts;
using Pelmemex.IMC.Contracts.Interfaces;
using Pelmemex.IMC.ImageProcessing;
using Pelmemex.IMC.Data;

namespace Pelmemex.IMC.ImageProcessing
{
    public abstract class PixelOperationBase : IPixelOperation<ROIChannel>
    {
        [Import]
        protected CommonAlgorithms CommonAlgorithms;
        [Import]
        protected ImageProcessing ImageProcessing;

        public abstract void Run(ROIChannel channel, System.Threading.CancellationToken token, IReportProgress reportProgress);

        /// <summary>
        /// Null ends the chain.
        /// </summary>
        public IPixelOperation<ROIChannel> Predecessor { get; set; }
    }
}
