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
    internal ProtocolScorer(ConnectionFlow samples, int sampleSize, ICollection<IAttributeMeter> availableMeters, ICollection<ProtocolModel> protocolSet,
                           IDictionary<string, int> modelWeights)
    {
        this.samples = samples;
        loadedSize = 0;
        this.sampleSize = sampleSize;
        meters = availableMeters;
        models = protocolSet;
        meterProtocolErrorAccumulator = new Dictionary<string, Dictionary<string, ProtocolScore>>();
        ourResult = null;
        usageModels = modelWeights;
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
    /// <param name="scanTarget"></param>
    public void HandlePacket(CapturedPacket scanTarget)
    {
        // Only packets with payload count toward the sample, and once sampleSize packets have been
        // taken later packets are ignored.
        if ((scanTarget.GetPayloadLength() > 0) && (loadedSize < sampleSize))
        {
            AttributeFingerprintHandler.PacketDirection pktDir;
            // Without an endpoint comparer the direction cannot be decided, so meters receive
            // Unknown.
            if (samples.GetEndpoints() == null)
                pktDir = AttributeFingerprintHandler.PacketDirection.Unknown;
            else
                pktDir = (samples.GetEndpoints().Equals(samples.GetSourceEndpoint(), scanTarget.GetSourceEndpoint()))
                                ? AttributeFingerprintHandler.PacketDirection.ClientToServer : AttributeFingerprintHandler.PacketDirection.ServerToClient;
            Dictionary<string, int[]> meterscores = new Dictionary<string, int[]>();
            foreach (IAttributeMeter meter in meters)
            {
                // loadedSize is passed as the packet's position within the sample, counting only
                // packets with payload.
                int[] values = meter.GetMeasurements(scanTarget.GetParsedFrame().Data, scanTarget.GetPayloadOffset(), scanTarget.GetPayloadLength(),
                                                     scanTarget.GetParsedFrame().Timestamp, pktDir, loadedSize).ToArray();
                meterscores.Add(meter.AttributeName, values);
            }
            // The accumulator is shared, so updates are serialised; measurements are taken outside
            // the lock to keep it short.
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
                        // The indexer throws if a model's fingerprint names a meter that is not in
                        // the meters collection.
                        int[] values = meterscores[fingerprint.AttributeMeterName];
                        // Meters that return no values leave the score for that attribute
                        // untouched, so it does not count toward the average.
                        if (values.Length > 0)
                        {
                            ProtocolScore effMeter;
                            if (meterErrors.ContainsKey(fingerprint.AttributeMeterName))
                                effMeter = meterErrors[fingerprint.AttributeMeterName];
                            else
                                effMeter = new ProtocolScore();
                            effMeter.EntropySum += fingerprint.GetTotalEntropyForMeasurements(values);
                            effMeter.Count += values.Length;
                            // ProtocolScore is a struct, so the changed copy must be written back
                            // or the update would be lost.
                            meterErrors[fingerprint.AttributeMeterName] = effMeter;
                        }
                    }
                }
            }
            loadedSize++;
            // Reaching the sample size freezes the result and clears the accumulators; later calls
            // do nothing because of the size check.
            if (loadedSize == sampleSize)
                Finish();
        }
    }

    public void Finish()
    {
        ourResult = ComputeBestMatch();
        meterProtocolErrorAccumulator.Clear();
    }

    public Tuple<string, double> ComputeBestMatch()
    {
        // After Finish the cached result is returned, since the accumulators it was computed from
        // have been cleared.
        if (ourResult != null)
            return ourResult;

        double minErr = double.MaxValue;
        string minProtocol = null;
        foreach (string protocol in meterProtocolErrorAccumulator.Keys)
        {
            //first, obtain totalentropy
            double totalError = 0;
            int totalpopulation = 0;
            foreach (KeyValuePair<string, ProtocolScore> effMeter in meterProtocolErrorAccumulator[protocol])
            {
                int modelWeight = 0;
                if (usageModels.ContainsKey(effMeter.Key))
                    modelWeight = usageModels[effMeter.Key];
                // Each attribute's average entropy is weighted. With weights 2 and 1 and averages
                // 0.3 and 0.6, the total is (0.6 + 0.6) / 3 = 0.4.
                totalError += modelWeight * effMeter.Value.AverageEntropy;
                totalpopulation += modelWeight;
            }
            // If no attribute has a weight, this divides zero by zero and gives NaN. NaN never
            // compares as less than minErr, so that protocol is never chosen.
            totalError /= totalpopulation;
            if (totalError < minErr)
            {
                minProtocol = protocol;
                minErr = totalError;
            }
        }
        // With no accumulated protocols this returns a null name and double.MaxValue as the error.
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

    private int loadedSize;
    private int sampleSize;
    private ConnectionFlow samples;
    private ICollection<IAttributeMeter> meters;
    private ICollection<ProtocolModel> models;
    private Tuple<string, double> ourResult;
    private Dictionary<string, Dictionary<string, ProtocolScore>> meterProtocolErrorAccumulator;
    private IDictionary<string, int> usageModels;
}
