/*
 * Accumulates per-meter entropy scores for each protocol model from the payload-carrying packets
 * of one flow, then reports the protocol with the lowest weighted average. HandlePacket measures
 * each packet once with every meter. It then scores those measurements against each model's
 * fingerprints, storing the results by protocol and meter, for up to sampleSize packets. Reaching
 * the sample size calls Finish, which computes the best match, caches it and clears the
 * accumulator. Before that, ComputeBestMatch recomputes from the current totals on every call;
 * afterwards it returns the cached result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtocolIdentification;
using ProtocolIdentification.AttributeMeters;

/// <summary>
/// Measures how well the packets of a flow match each protocol model and picks the best match.
/// </summary>
internal sealed partial class ProtocolScorer : ProtocolBase
{
    internal ProtocolScorer(ConnectionFlow flow, int sampleSize, ICollection<IAttributeMeter> availableMeters, ICollection<ProtocolModel> protocolModels,
                           IDictionary<string, int> meterWeights)
    {
        this.flow = flow;
        loadedSize = 0;
        this.sampleSize = sampleSize;
        meters = availableMeters;
        models = protocolModels;
        meterProtocolErrorAccumulator = new Dictionary<string, Dictionary<string, ProtocolScore>>();
        ourResult = null;
        this.meterWeights = meterWeights;
    }

    public ICollection<IAttributeMeter> Meters
    {
        get { return meters; }
    }

    public ICollection<ProtocolModel> Models
    {
        get { return models; }
    }

    /// <summary>
    /// Assesses a packet against the accumulators, passing the packet to the various meters provided in the constructor and
    /// the protocol models.
    /// </summary>
    /// <param name="packet"></param>
    public void HandlePacket(CapturedPacket packet)
    {
        if ((packet.GetPayloadLength() > 0) && (loadedSize < sampleSize))
        {
            AttributeFingerprintHandler.PacketDirection pktDir;
            // Direction is Unknown when the flow has no endpoints; otherwise a packet whose source
            // matches the flow's source endpoint counts as client-to-server.
            if (flow.GetEndpoints() == null)
                pktDir = AttributeFingerprintHandler.PacketDirection.Unknown;
            else
                pktDir = (flow.GetEndpoints().Equals(flow.GetSourceEndpoint(), packet.GetSourceEndpoint()))
                                ? AttributeFingerprintHandler.PacketDirection.ClientToServer : AttributeFingerprintHandler.PacketDirection.ServerToClient;
            Dictionary<string, int[]> measurements = new Dictionary<string, int[]>();
            foreach (IAttributeMeter meter in meters)
            {
                int[] values = meter.GetMeasurements(packet.GetParsedFrame().Data, packet.GetPayloadOffset(), packet.GetPayloadLength(),
                                                     packet.GetParsedFrame().Timestamp, pktDir, loadedSize).ToArray();
                // Measurements are keyed by AttributeName, so two meters with the same name make
                // Add throw.
                measurements.Add(meter.AttributeName, values);
            }
            lock (meterProtocolErrorAccumulator)
            {
                foreach (ProtocolModel model in models)
                {
                    Dictionary<string, ProtocolScore> meterErrors;
                    if (meterProtocolErrorAccumulator.ContainsKey(model.ProtocolName))
                        meterErrors = meterProtocolErrorAccumulator[model.ProtocolName];
                    else
                    {
                        meterErrors = new Dictionary<string, ProtocolScore>();
                        meterProtocolErrorAccumulator.Add(model.ProtocolName, meterErrors);
                    }

                    foreach (AttributeFingerprintHandler fingerprint in model.AttributeFingerprintHandlers.Values)
                    {
                        // Each fingerprint's meter name must match some meter's AttributeName, or
                        // this lookup throws.
                        int[] values = measurements[fingerprint.AttributeMeterName];
                        // Empty measurement arrays are skipped, so every stored score has a Count
                        // above zero and AverageEntropy never divides by zero.
                        if (values.Length > 0)
                        {
                            ProtocolScore score;
                            if (meterErrors.ContainsKey(fingerprint.AttributeMeterName))
                                score = meterErrors[fingerprint.AttributeMeterName];
                            else
                                score = new ProtocolScore();
                            score.EntropySum += fingerprint.GetTotalEntropyForMeasurements(values);
                            score.Count += values.Length;
                            // ProtocolScore is a struct, so the updated copy must be written back
                            // here or the new sums are lost.
                            meterErrors[fingerprint.AttributeMeterName] = score;
                        }
                    }
                }
            }
            loadedSize++;
            if (loadedSize == sampleSize)
                Finish();
        }
    }

    public void Finish()
    {
        // The result must be computed before the clear and cached in ourResult, because
        // ComputeBestMatch returns the cache from then on and the accumulator is left empty.
        ourResult = ComputeBestMatch();
        meterProtocolErrorAccumulator.Clear();
    }

    public Tuple<string, double> ComputeBestMatch()
    {
        if (ourResult != null)
            return ourResult;

        double minErr = double.MaxValue;
        string minProtocol = null;
        foreach (string protocol in meterProtocolErrorAccumulator.Keys)
        {
            //first, obtain totalentropy
            double totalError = 0;
            int totalWeight = 0;
            foreach (KeyValuePair<string, ProtocolScore> score in meterProtocolErrorAccumulator[protocol])
            {
                // Meters missing from meterWeights get weight zero and drop out of the average.
                int meterWeight = 0;
                if (meterWeights.ContainsKey(score.Key))
                    meterWeight = meterWeights[score.Key];
                totalError += meterWeight * score.Value.AverageEntropy;
                totalWeight += meterWeight;
            }
            // This is the weighted mean of the per-meter averages: weights 2 and 1 with averages
            // 0.5 and 2.0 give (1.0 + 2.0) / 3 = 1.0. With zero total weight the result is NaN,
            // which never compares below minErr, so that protocol cannot be chosen.
            totalError /= totalWeight;
            // The strict comparison keeps the first protocol enumerated on a tie; with no
            // protocols the result is (null, double.MaxValue).
            if (totalError < minErr)
            {
                minProtocol = protocol;
                minErr = totalError;
            }
        }
        return new Tuple<string, double>(minProtocol, minErr);
    }

    private partial struct ProtocolScore
    {
        internal int Count;
        internal double EntropySum;

        /// <summary>
        /// Entropy per measurement.
        /// </summary>
        internal double AverageEntropy
        {
            get { return EntropySum / Count; }
        }
    }

    /// <summary>
    /// Counts the payload-carrying packets measured so far; it is passed to each meter as the
    /// packet's position and stops at sampleSize.
    /// </summary>
    private int loadedSize;
    private int sampleSize;
    private ConnectionFlow flow;
    private ICollection<IAttributeMeter> meters;
    private ICollection<ProtocolModel> models;
    private Tuple<string, double> ourResult;
    private Dictionary<string, Dictionary<string, ProtocolScore>> meterProtocolErrorAccumulator;
    private IDictionary<string, int> meterWeights;
}
