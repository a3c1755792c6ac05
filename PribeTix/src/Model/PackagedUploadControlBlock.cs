/*
 * Describes an upload's place in a package: whether it is first, its sequence number, a locally
 * generated package Guid, and a second identifier that stays null until assigned. Clone gives an
 * independent copy holding the same four values.
 */
using System;

namespace PribeTix.Model
{
    public class PackagedUploadControlBlock : ICloneable {
        /// <summary>
        /// Starts a new package: marked as first, sequence 0, and a fresh random Guid.
        /// </summary>
        public PackagedUploadControlBlock() {
            IsFirstInPackage = true;
            BtGuidOfPackage = Guid.NewGuid();
            SequenceNumberInPackage=0;
        }

        public PackagedUploadControlBlock(bool isFirstInPackage, int sequenceNumberInPackage,
            Guid btGuidOfPackage)
        {
            IsFirstInPackage = isFirstInPackage;
            SequenceNumberInPackage = sequenceNumberInPackage;
            BtGuidOfPackage = btGuidOfPackage;
            DcoGuidOfPackageOrNull = null;
        }

        public bool IsFirstInPackage { get; set; }
        public int SequenceNumberInPackage { get; set; }
        public Guid BtGuidOfPackage { get; set; }
        public string DcoGuidOfPackageOrNull { get; set; }

        /// <summary>
        /// Copies all four properties; Guid is a value type and string is immutable, so later
        /// changes to the clone never alter the original.
        /// </summary>
        public object Clone()
        {
            return
                new PackagedUploadControlBlock(IsFirstInPackage,
                    SequenceNumberInPackage, BtGuidOfPackage)
                {
                    DcoGuidOfPackageOrNull = DcoGuidOfPackageOrNull
                };
        }
    }
}
