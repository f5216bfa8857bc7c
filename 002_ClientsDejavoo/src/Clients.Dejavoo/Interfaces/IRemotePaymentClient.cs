/*
 * Contract for S3 access to stored payment records. The two SentToS3 overloads validate settings
 * and supply a client to a callback, GetPayments lists and parses records, and the remaining
 * methods create, delete, rename or read one object by key using a client the caller passes in.
 */
using Amazon.S3;
using Clients.Dejavoo.Models;
using Clients.Dejavoo.Models.Configs;
using System;

namespace Clients.Dejavoo.Interfaces
{
    public interface IRemotePaymentClient
    {
        RemotePaymentData[] GetPayments(AmazonS3Client client, AwsSettings settings, params string[] excludedLines);

        RemotePaymentData[] GetPayments(AwsSettings settings, params string[] excludedLines);

        void SentToS3(AwsSettings settings, Action<AmazonS3Client> action);

        T SentToS3<T>(AwsSettings settings, Func<AmazonS3Client, T> action);

        void CreateFile(AmazonS3Client client, AwsSettings settings, string fileKey, string content);

        void DeleteFile(AmazonS3Client client, AwsSettings settings, string fileKey);

        void RenameFile(AmazonS3Client client, AwsSettings settings, string fileKey, string newFileKey);

        bool TryGetFileData(AmazonS3Client client, AwsSettings settings, string fileKey, out string data);
    }
}
