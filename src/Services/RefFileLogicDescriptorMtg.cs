/*
 * Describes files attached to meetings. It maps the name RefFileMtg to the meeting file type,
 * gives corrector info that links meetings to their files, and builds a security service for such
 * files. CreateSecurityServiceAsync finds the owning meeting. It uses the file's loaded owner when
 * there is one and otherwise loads the meeting by IsnObject. It then asks the data context helper
 * for that meeting's security service.
 */
using Briraria.Delo.Meetings.Constants;
using Briraria.Delo.Meetings.Extensions;
using Briraria.Delo.Meetings.Model;
using Briraria.Delo.Platform.Storage.Constants;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Delo.Platform.Storage.Services;
using Briraria.Delo.Platform.Storage.Services.Logic.Correctors;
using Briraria.Delo.Platform.Storage.Services.Security;
using Briraria.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Delo.Meetings.Services
{
    /// <summary>
    /// Дескриптор файлов, прикрепленных к заседаниям.
    /// </summary>
    internal class RefFileLogicDescriptorMtg : IRefFileLogicDescriptor
    {
        /// <summary>
        /// The name RefFileMtg maps to the meetings' file type, the one tested in
        /// CreateSecurityServiceAsync and used in the meeting corrector entry.
        /// </summary>
        private static readonly Dictionary<string, long> _map = new()
        {
            { "RefFileMtg", RefFileTypeMtg.RefFileMtg }
        };

        /// <summary>
        /// Meetings are tied to their files through the IsnMtgMeeting property with file type
        /// RefFileMtg. The third argument is null.
        /// </summary>
        private static readonly Dictionary<Type, RefFilePolymorphicCorrectorInfo> _info = new Dictionary<Type, RefFilePolymorphicCorrectorInfo>
            {
                { typeof(IMtgMeeting), new RefFilePolymorphicCorrectorInfo(nameof(IRefFileMtg.IsnMtgMeeting), RefFileTypeMtg.RefFileMtg, null) },
            };

        public Dictionary<string, long> Map => _map;

        public async Task<RefFileSecurityServiceBase?> CreateSecurityServiceAsync(DataContextHelperService dataContextHelper, IRefFile refFile,
            CancellationToken cancellationToken = default)
        {
            RefFileSecurityServiceBase? service = null;
            // Files of any other type skip this block and the method returns null.
            if (refFile.RefFileType == RefFileTypeMtg.RefFileMtg)
            {
                // A non-null Owner is cast straight to a meeting, so it must be one. When Owner is
                // null, IsnObject is used as the meeting's primary key.
                IMtgMeeting meeting = refFile.Owner is not null
                    ? (IMtgMeeting)refFile.Owner
                    : await dataContextHelper.GetEntityByPrimaryKeyAsync<IMtgMeeting>(refFile.IsnObject, cancellationToken);
                service = dataContextHelper.MtgMeetingSecurity(meeting);
            }
            return service;
        }

        public Dictionary<Type, RefFilePolymorphicCorrectorInfo> Info => _info;
    }
}
